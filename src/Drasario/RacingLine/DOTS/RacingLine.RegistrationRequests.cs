/*
 * Finds where a world position sits on a racing line made of gate links grouped into routes, and
 * returns the link, the longitudinal registration along it, the registered point and the squared
 * distance. Full registration tests every eligible route and keeps the best result by route
 * priority, then by distance. Update registration first searches a link window around the current
 * registration on its route, then falls back to the nearest neighbouring route through its
 * intersection, first forward and then backward. A separate overload walks link connections
 * breadth-first from the current link. Every path except that walk ends in TryRegisterOnRoute, and
 * a created overlapping buffer is cleared and refilled with the routes that matched.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// Holds no mutable state; results leave through out parameters, return values and the optional
    /// overlapping-routes buffer.
    /// </summary>
    public static class RacingLineRegistrationRequests
    {
        /// <summary>
        /// Full registration over all routes with caller-built parameters; overlapping routes are
        /// not recorded.
        /// </summary>
        public static bool TryRegisterOnRacingLine(in float3 position,
                                                   in RacingLine racingLine,
                                                   in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                                   out RacingLineRegistrationDataResult registrationDataResult)
        {
            // A default DynamicBuffer reports IsCreated as false, so the private overload skips
            // all overlap bookkeeping.
            DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes = default;
            return TryRegisterOnRacingLine(in position,
                                           in racingLine,
                                           in racingLineRegistrationParameters,
                                           ref overlappingRoutes,
                                           out registrationDataResult);
        }

        /// <summary>
        /// Builds registration parameters from project blob settings plus a preferred-route list,
        /// then runs the full all-routes registration.
        /// </summary>
        internal static bool TryRegisterOnRacingLine(in float3 position,
                                                     in RacingLine racingLine,
                                                     in RacingLineRegistrationParametersBlob racingLineRegistrationProjectParameters,
                                                     in NativeArray<RacingLinePreferredRoute> racingLinePreferredRouteArray,
                                                     ref DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes,
                                                     out RacingLineRegistrationDataResult registrationDataResult)
        {
            // Only these four values come from the blob; every other eligibility argument below is
            // a fixed literal, identical to the blob-driven update overload.
            var shouldRegisterAboveRacingLine = racingLineRegistrationProjectParameters.ShouldRegisterAboveRacingLine;
            var lateralBoundsFactor = racingLineRegistrationProjectParameters.LateralBoundsFactor;
            var maxRegistrationHeight = racingLineRegistrationProjectParameters.MaxRegistrationHeight;
            var bottomOffset = racingLineRegistrationProjectParameters.BottomOffset;

            var gateLinkEligibilityParameters = new GateLinkEligibilityParameters(true,
                                                                                  20,
                                                                                  20,
                                                                                  true,
                                                                                  true,
                                                                                  shouldRegisterAboveRacingLine,
                                                                                  lateralBoundsFactor,
                                                                                  maxRegistrationHeight,
                                                                                  bottomOffset);
            // Preferred-route filtering is switched on only when the array exists and holds at
            // least one entry; an empty or default array turns the filter off.
            var routeEligibilityParameters = new RouteEligibilityParameters(racingLinePreferredRouteArray.IsCreated && racingLinePreferredRouteArray.Length > 0,
                                                                            racingLinePreferredRouteArray,
                                                                            false);
            // With stopOnFirstEligibleResult set, each route scan keeps the first eligible link it
            // meets in index order instead of searching for the nearest one.
            var racingLineRegistrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters,
                                                                                        routeEligibilityParameters,
                                                                                        stopOnFirstEligibleResult: true);

            // The winner across routes is chosen by priority first and squared distance second,
            // inside the private overload.
            return TryRegisterOnRacingLine(in position,
                                           in racingLine,
                                           in racingLineRegistrationParameters,
                                           ref overlappingRoutes,
                                           out registrationDataResult);
        }

        /// <summary>
        /// Update entry point for callers that already hold registration parameters; it wraps them
        /// with fixed literals and records no overlaps.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryUpdateRacingLineRegistration(in float3 position,
                                                             in RacingLine racingLine,
                                                             in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                                             in RacingLineRegistrationData currentRegistrationData,
                                                             out RacingLineRegistrationDataResult registrationDataResult)
        {
            DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes = default;
            // Uses the literals 10 and 30, which differ from the 30 and 100 used by the
            // blob-driven overload, so the two entry points can search different link windows.
            var racingLineUpdateRegistrationParameters = new UpdateRacingLineRegistrationParameters(10, 30, racingLineRegistrationParameters);

            return TryUpdateRacingLineRegistration(in position,
                                                   in racingLine,
                                                   in currentRegistrationData,
                                                   in racingLineUpdateRegistrationParameters,
                                                   ref overlappingRoutes,
                                                   out registrationDataResult);
        }

        /// <summary>
        /// Update entry point driven by project blob settings and preferred routes; it builds the
        /// same parameters as the blob-driven full registration before wrapping them for an update.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryUpdateRacingLineRegistration(in float3 position,
                                                           in RacingLine racingLine,
                                                           in RacingLineRegistrationData currentRegistrationData,
                                                           in RacingLineRegistrationParametersBlob racingLineRegistrationProjectParameters,
                                                           in NativeArray<RacingLinePreferredRoute> racingLinePreferredRouteArray,
                                                           ref DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes,
                                                           out RacingLineRegistrationDataResult registrationDataResult)
        {
            var shouldRegisterAboveRacingLine = racingLineRegistrationProjectParameters.ShouldRegisterAboveRacingLine;
            var lateralBoundsFactor = racingLineRegistrationProjectParameters.LateralBoundsFactor;
            var maxRegistrationHeight = racingLineRegistrationProjectParameters.MaxRegistrationHeight;
            var bottomOffset = racingLineRegistrationProjectParameters.BottomOffset;

            var gateLinkEligibilityParameters = new GateLinkEligibilityParameters(true,
                                                                                  20,
                                                                                  20,
                                                                                  true,
                                                                                  true,
                                                                                  shouldRegisterAboveRacingLine,
                                                                                  lateralBoundsFactor,
                                                                                  maxRegistrationHeight,
                                                                                  bottomOffset);
            var routeEligibilityParameters = new RouteEligibilityParameters(racingLinePreferredRouteArray.IsCreated && racingLinePreferredRouteArray.Length > 0,
                                                                            racingLinePreferredRouteArray,
                                                                            false);
            var racingLineRegistrationParameters = new RacingLineRegistrationParameters(gateLinkEligibilityParameters,
                                                                                        routeEligibilityParameters,
                                                                                        stopOnFirstEligibleResult: true);
            // These two values become the backward and forward link offsets read by the core
            // update method to size its first-pass window.
            var racingLineUpdateRegistrationParameters = new UpdateRacingLineRegistrationParameters(30, 100, racingLineRegistrationParameters);

            return TryUpdateRacingLineRegistration(in position,
                                                   in racingLine,
                                                   in currentRegistrationData,
                                                   in racingLineUpdateRegistrationParameters,
                                                   ref overlappingRoutes,
                                                   out registrationDataResult);
        }

        /// <summary>
        /// Core update: re-registers a position near an existing registration by checking a bounded
        /// window of links on its current route, and only on failure tries an adjacent route
        /// through an intersection.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryUpdateRacingLineRegistration(in float3 position,
                                                             in RacingLine racingLine,
                                                             in RacingLineRegistrationData currentRegistrationData,
                                                             in UpdateRacingLineRegistrationParameters racingLineUpdateRegistrationParameters,
                                                             ref DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes,
                                                             out RacingLineRegistrationDataResult registrationDataResult)
        {
            var racingLineRegistrationParameters = racingLineUpdateRegistrationParameters.RegistrationParameters;
            
            // The out value must be set before any early return; callers see NULL whenever this
            // method returns false.
            registrationDataResult = RacingLineRegistrationDataResult.NULL;

            // A NULL current registration cannot be updated, because the route and the window are
            // both derived from its link.
            var hasCurrentRegistrationData = currentRegistrationData != RacingLineRegistrationData.NULL;
                

            // The non-short-circuit & evaluates all three calls, so routeId is definitely assigned
            // even when the registration is NULL or the link has no route; the combined result
            // still rejects those cases.
            if (!(hasCurrentRegistrationData &
                  racingLine.TryGetRouteIdFromLink(currentRegistrationData.linkId, out var routeId) &
                  RacingLineAnalysisHelpers.IsRouteEligible(routeId, racingLineRegistrationParameters.RouteEligibilityParameters, out _)))
                return false;
            
            // The route's start and end links are turned into gate-link indices, because
            // TryRegisterOnRoute scans an inclusive index range between two links.
            var route = racingLine.GetRoute(routeId);
            var fromGateLinkId = route.fromGateLinkId;
            var toGateLinkId = route.toGateLinkId;
            var fromIndex = racingLine.GetGateLinkIndex(fromGateLinkId);
            var toIndex = racingLine.GetGateLinkIndex(toGateLinkId);
            _ = racingLine.GetLinksCountInRoute(route);
            // The current link index is the centre of the first-pass window.
            var currentRegistrationLinkIndex = racingLine.GetGateLinkIndex(currentRegistrationData.linkId);

            // Optimization attempt to find the "bigger picture" of registration.
            // => By computing a variable window on which we'll try to register first fast before looking for a full route optimization
            var maxBackwardLinkIndexOffset = (int)racingLineUpdateRegistrationParameters.MaxBackwardLinkIndexOffset;
            var maxForwardLinkIndexOffset = (int)racingLineUpdateRegistrationParameters.MaxForwardLinkIndexOffset;
            // The window is clamped to the route bounds. With current index 50, offsets 5 back and
            // 10 forward, and a route spanning 48..55, it becomes max(45,48)=48 to min(60,55)=55.
            var fromLinkIndex = math.max(currentRegistrationLinkIndex - maxBackwardLinkIndexOffset, fromIndex);
            var toLinkIndex = math.min(currentRegistrationLinkIndex + maxForwardLinkIndexOffset, toIndex);
            // The window bounds go back to link ids because TryRegisterOnRoute takes ids and
            // converts them to indices again.
            var fromGateLinkId_firstPass = racingLine.GetGateLinkId(fromLinkIndex);
            var toGateLinkId_firstPass = racingLine.GetGateLinkId(toLinkIndex);
            
            // First pass: search only the window on the current route, which covers most
            // frame-to-frame movement.
            registrationDataResult = TryRegisterOnRoute(in position,
                                                        in racingLine,
                                                        in routeId,
                                                        in fromGateLinkId_firstPass,
                                                        in toGateLinkId_firstPass,
                                                        in racingLineRegistrationParameters);
            
            // The window found nothing eligible, so the position has likely moved onto a branching
            // route or off the window's reach.
            if (!RacingLineRegistrationDataResult.IsNotNull(registrationDataResult))
            {
                // The original route is kept as the side the intersection is searched from.
                var intersectionRoute = routeId;
                // From the main route this picks the branch starting soonest ahead; from a branch
                // it picks the main route.
                var closestRoute = FindNextClosestRouteFromLinkId(in racingLine,
                                                                  in routeId,
                                                                  in currentRegistrationData.linkId);
                
                // Tries the candidate route from its intersection with the current route forward,
                // up to the forward offset in links.
                var isValid = TryRegisterFromIntersectionForward(in position,
                                                          in racingLine,
                                                          in racingLineRegistrationParameters,
                                                          in intersectionRoute,
                                                          in closestRoute,
                                                          maxForwardLinkIndexOffset,
                                                          out registrationDataResult);

                if (!isValid)
                {
                    // Forward failed, so the candidate is recomputed as the branch ending closest
                    // behind, or the main route when already on a branch.
                    closestRoute = FindPreviousClosestRouteFromLinkId(in racingLine,
                                                                      in routeId,
                                                                      in currentRegistrationData.linkId);

                    // Tries the candidate from the backward offset before the intersection up to
                    // the intersection link itself.
                    isValid = TryRegisterFromIntersectionBackward(in position,
                                                           in racingLine,
                                                           in racingLineRegistrationParameters,
                                                           in intersectionRoute,
                                                           in closestRoute,
                                                           maxBackwardLinkIndexOffset,
                                                           out registrationDataResult);
                }
                
                // Both fallbacks failed; registrationDataResult is NULL here because each fallback
                // assigns NULL or its route result.
                if (!isValid) return false;

                // routeId now names the route the fallback registered on, so the overlap entry
                // below refers to the right route.
                routeId = closestRoute;
            }
            
            
            // Check if data are overlapping
            if (overlappingRoutes.IsCreated)
            {
                // An update records exactly one overlap entry, the route that produced the result,
                // replacing whatever the buffer held.
                overlappingRoutes.Clear();
                var overlappingRegistration = new RacingLineOverlappingRegistration
                {
                    RouteId = routeId,
                    RacingLineRegistrationData = registrationDataResult.racingLineRegistrationData
                };
                overlappingRoutes.Add(overlappingRegistration);
            }
            
            // On the first-pass path this is the first-pass result; on the fallback path it is
            // already known to be non-NULL.
            return RacingLineRegistrationDataResult.IsNotNull(registrationDataResult);
        }

        
        /// <summary>
        /// Picks the non-main route whose start gate lies ahead of the current link on the main
        /// route by the smallest positive distance, or returns the main route when none qualifies.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static RacingLineRouteId FindNextClosestRouteFromLinkId(in RacingLine racingLine,
                                                                in RacingLineRouteId currentRouteId,
                                                                in RacingLineGateLinkId currentLinkId)
        {
            var mainRouteId = racingLine.GetMainRouteId();
            
            // If we're already on a different route than the main one, just cycle back to it when it's needed
            if (currentRouteId != mainRouteId)
                return mainRouteId;

            // Distances are measured from the current link's from gate along the main route, via
            // GetNormalizedRouteDistance.
            var currentGateLinkGatesIds = racingLine.GetGateLinkGatesIds(currentLinkId);
            var mainRouteDistance = racingLine.GetNormalizedRouteDistance(mainRouteId, currentGateLinkGatesIds.fromGateId);
            
            var result = mainRouteId;
            var minDistance = float.MaxValue;
            
            // Loop through all routes to find the best candidates
            for (int i = 0, length = racingLine.RoutesCount; i < length; i++)
            {
                // Routes are enumerated by index; the main route is skipped because it is the
                // fallback result.
                var routeId = racingLine.GetRouteId(i);
                
                if(routeId == mainRouteId) 
                    continue;
                
                var route = racingLine.GetRoute(routeId);
                var routeGateLinkGateIds = racingLine.GetGateLinkGatesIds(route.fromGateLinkId);
                // The offset compares a branch's start gate with the current position on the main
                // route. If the current position is 0.3 and branches start at 0.2, 0.4 and 0.5,
                // the offsets are -0.1, 0.1 and 0.2.
                var currentDistance = racingLine.GetNormalizedRouteDistance(mainRouteId, routeGateLinkGateIds.fromGateId) - mainRouteDistance;

                // Branches starting at or behind the current position are skipped, as are offsets
                // not smaller than the best so far; in the example the 0.4 branch wins.
                if (currentDistance <= 0 || currentDistance >= minDistance)
                    continue;

                result = routeId;
                minDistance = currentDistance;
            }

            return result;
        }
        
        static readonly ProfilerMarker _findNextClosestRouteFromLinkIdPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, nameof(FindNextClosestRouteFromLinkId));
        
        /// <summary>
        /// Mirror of the forward search: picks the non-main route whose end gate lies behind the
        /// current link on the main route by the smallest distance, or the main route when none
        /// qualifies.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static RacingLineRouteId FindPreviousClosestRouteFromLinkId(in RacingLine racingLine,
                                                                    in RacingLineRouteId currentRouteId,
                                                                    in RacingLineGateLinkId currentLinkId)
        {
            var mainRouteId = racingLine.GetMainRouteId();

            // If we're already on a different route than the main one, just cycle back to it when it's needed
            if (currentRouteId != mainRouteId)
                return mainRouteId;

            var currentGateLinkGatesIds = racingLine.GetGateLinkGatesIds(currentLinkId);
            var mainRouteDistance = racingLine.GetNormalizedRouteDistance(mainRouteId, currentGateLinkGatesIds.fromGateId);
            
            var result = mainRouteId;
            var minDistance = float.MaxValue;
            
            // Loop through all routes to find the best candidates
            for (int i = 0, length = racingLine.RoutesCount; i < length; i++)
            {
                var routeId = racingLine.GetRouteId(i);
                
                if(routeId == mainRouteId) 
                    continue;
                
                var route = racingLine.GetRoute(routeId);
                // A route is measured by the to gate of its last link, the point where it rejoins
                // the main route.
                var routeGateLinkGateIds = racingLine.GetGateLinkGatesIds(route.toGateLinkId);
                var currentDistance = racingLine.GetNormalizedRouteDistance(mainRouteId, routeGateLinkGateIds.toGateId) - mainRouteDistance;
                // The absolute value keeps the minimum comparison working for negative offsets.
                var absCurrentDistance = math.abs(currentDistance);

                // Only routes ending strictly behind are kept. With current 0.6 and branches
                // ending at 0.5, 0.2 and 0.7, the offsets are -0.1, -0.4 and 0.1, and the 0.5
                // branch wins with gap 0.1.
                if (currentDistance >= 0 || absCurrentDistance >= minDistance)
                    continue;

                result = routeId;
                minDistance = absCurrentDistance;
            }

            return result;
        }
        
        static readonly ProfilerMarker _findPreviousClosestRouteFromLinkIdPerfMarker = new ProfilerMarker(ProfilerCategory.Ai, nameof(FindPreviousClosestRouteFromLinkId));
        
        
        /// <summary>
        /// Full registration: registers on every eligible route over its whole link range and keeps
        /// one winner, optionally listing every route that matched.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static bool TryRegisterOnRacingLine(in float3 position,
                                            in RacingLine racingLine,
                                            in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                            ref DynamicBuffer<RacingLineOverlappingRegistration> overlappingRoutes,
                                            out RacingLineRegistrationDataResult registrationDataResult)
        {
            // The buffer's IsCreated flag decides whether per-route matches are collected, and the
            // stale contents are dropped first.
            var overlappingRoutesMustBeConcatenated = overlappingRoutes.IsCreated;
            
            if (overlappingRoutesMustBeConcatenated)
            {
                overlappingRoutes.Clear();
            }
            
            registrationDataResult = RacingLineRegistrationDataResult.NULL;

            // Starting at int.MaxValue, the first successful route with any smaller priority value
            // becomes the initial winner.
            var bestPriority = int.MaxValue;

            for (int i = 0, length = racingLine.RoutesCount; i < length; i++)
            {
                // Routes are read by index here, while the helpers above use GetRouteId(i).
                var currentRouteId = racingLine.GetRouteIdFromIndex(i);
                var currentRouteGateLinkIds = racingLine.GetRouteGatesLinksIds(currentRouteId);

                // Routes filtered out by the route eligibility rules are skipped entirely; the
                // helper also reports the route's priority, where a lower value wins below.
                if (!RacingLineAnalysisHelpers.IsRouteEligible(currentRouteId,
                                                               in racingLineRegistrationParameters.RouteEligibilityParameters,
                                                               out var priority))
                    continue;

                // Scans the whole route from its first to its last link.
                var result = TryRegisterOnRoute(in position,
                                                in racingLine,
                                                in currentRouteId,
                                                in currentRouteGateLinkIds.fromGateLinkId,
                                                in currentRouteGateLinkIds.toGateLinkId,
                                                in racingLineRegistrationParameters);

                // If no result, exit early
                if (!RacingLineRegistrationDataResult.IsNotNull(result))
                    continue;

                // Every matching route is listed, not only the winner, so callers can see
                // overlapping candidates.
                if (overlappingRoutesMustBeConcatenated)
                {
                    // An entry identical to one already present is not added again; the Contains
                    // check compares whole entries.
                    var overlappingRoute = new RacingLineOverlappingRegistration
                    {
                        RouteId = currentRouteId,
                        RacingLineRegistrationData = result.racingLineRegistrationData
                    };

                    // Remember overlapping routes
                    if (!overlappingRoutes.AsNativeArray().Contains(overlappingRoute))
                        overlappingRoutes.Add(overlappingRoute);
                }

                // Add result with the best priority
                var isBetterRegistrationPosition = result.SquareDistanceToRegisteredPosition < registrationDataResult.SquareDistanceToRegisteredPosition;
                // A strictly lower priority always replaces the current winner. On equal priority
                // the result with the smaller squared distance to its registered position wins.
                var hasBetterPriority = priority            < bestPriority;
                var hasSamePriorityAndisBetterRegistrationPosition = priority == bestPriority;
                if (hasBetterPriority || (hasSamePriorityAndisBetterRegistrationPosition && isBetterRegistrationPosition))
                {
                    // The winner's priority becomes the bar for later routes.
                    registrationDataResult = result;
                    bestPriority = priority;
                }
            }

            // Returns false when no eligible route produced a result.
            return RacingLineRegistrationDataResult.IsNotNull(registrationDataResult);
        }
        
        /// <summary>
        /// A queued item in the breadth-first link walk: the link to test, the route it belongs to,
        /// and the link it was reached from.
        /// </summary>
        struct LinkSearch
        {
            /// <summary>
            /// 0 expands both forward and backward connections, 1 only forward, -1 only backward.
            /// </summary>
            public int direction;
            public RacingLineRouteId route;
            public RacingLineGateLinkId link;
            /// <summary>
            /// The neighbour equal to this link is not re-queued, which stops the walk from
            /// stepping straight back to its parent.
            /// </summary>
            public RacingLineGateLinkId origin;

            public LinkSearch(int direction, RacingLineRouteId route, RacingLineGateLinkId link, RacingLineGateLinkId origin)
            {
                this.direction = direction;
                this.route = route;
                this.link = link;
                this.origin = origin;
            }
        }
        
        /// <summary>
        /// Breadth-first registration: starting at the current link, walks forward and backward
        /// connections across routes and tests each visited link, keeping the nearest eligible one
        /// or stopping at the first when asked.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryUpdateRacingLineRegistration(in float3 position,
                                                           in RacingLine racingLine,
                                                           in RacingLineRegistrationData currentRegistrationData,
                                                           in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                                           bool stopOnFirstEligibleResult,
                                                           out RacingLineRegistrationDataResult registrationDataResult)
        { 
            // The gate arrays are taken by ref so the large blob arrays are read in place.
            ref var gateWorldPositions = ref racingLine.GetGatePositionsArray();
            ref var gateWorldUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var gateRightDirections = ref racingLine.GetGateRightDirectionArray();
            ref var gateLinks = ref racingLine.GetGateLinksArray();
            ref var gateWorldNormals = ref racingLine.GetGateNormalsArray();
            ref var gateWorldWaypoints = ref racingLine.GetGateWaypointsArray();
            ref var routes = ref racingLine.GetRoutesArray();

            // -1 marks "no eligible link yet"; it is the check for building a result after the
            // walk.
            var registrationLinkIndex = -1;
            var tempPosition = float3.zero;
            var tempRegistration = 0f;
            var nearestLinkSquaredDistance = float.MaxValue;
            registrationDataResult = RacingLineRegistrationDataResult.NULL;

            var eligibleRouteId = RacingLineRouteId.NULL;

            // Per-route counters cap how many links of each route the walk may process: both start
            // at the route's link count, and only the remaining one is decremented.
            var routesCount = routes.Length;
            var remainingRouteGateLinksCount = new NativeArray<int>(routesCount, Allocator.Temp);
            var routeGateLinksCount = new NativeArray<int>(routesCount, Allocator.Temp);
            for (var i = 0; i < routesCount; i++)
            {
                var gateLinkCountInRoute = racingLine.GetLinksCountInRoute(routes[i]);
                routeGateLinksCount[i] = gateLinkCountInRoute;
                remainingRouteGateLinksCount[i] = gateLinkCountInRoute;
            }

            // The walk starts on the route of the current link, and route ids are used below as
            // indices into the counters, so their values must match positions in the routes array.
            racingLine.TryGetRouteIdFromLink(currentRegistrationData.linkId, out var currentRouteId);

            var routeLinksToCheck = new NativeQueue<LinkSearch>(Allocator.Temp);
            // The start item has direction 0 so the walk spreads both ways, and its origin is
            // itself so no real neighbour is excluded.
            var firstSearchedLink = new LinkSearch(0, currentRouteId, currentRegistrationData.linkId, currentRegistrationData.linkId);

            // The loop ends when the queue is empty; firstSearchedLink always holds the item to
            // process next.
            var dequeued = true;
            while (dequeued)
            {
                var currentSearch = firstSearchedLink;
                // Items for a route whose budget is spent are dropped. For a route of 4 links,
                // later items after 4 processed ones are discarded, which bounds the walk.
                var routeRemainingCounter = remainingRouteGateLinksCount[(int)currentSearch.route.value];
                if (routeRemainingCounter <= 0)
                {
                    dequeued = routeLinksToCheck.TryDequeue(out firstSearchedLink);
                    continue;
                }

                var currentSearchLinkIndex = currentSearch.link.value;

                // Gate indices here come from the link's raw values, while TryRegisterOnRoute
                // converts them through GetGateIndex.
                var currentGate = gateLinks[currentSearchLinkIndex].currentGate.value;
                var nextGate = gateLinks[currentSearchLinkIndex].nextGate.value;

                if (RacingLineAnalysisHelpers.IsGateLinkEligible(position,
                                                                 gateWorldPositions[currentGate],
                                                                 gateWorldPositions[nextGate],
                                                                 gateWorldUpDirections[currentGate],
                                                                 gateWorldUpDirections[nextGate],
                                                                 gateRightDirections[currentGate],
                                                                 gateRightDirections[nextGate],
                                                                 gateWorldNormals[currentGate],
                                                                 gateWorldNormals[nextGate],
                                                                 gateWorldWaypoints[currentGate].TrackLimits,
                                                                 gateWorldWaypoints[nextGate].TrackLimits,
                                                                 in racingLineRegistrationParameters.GateLinkRegistrationParameters,
                                                                 out var registration,
                                                                 out var registeredPosition))
                {
                    // Candidates are compared by squared distance to the projected point, so no
                    // square root is taken.
                    var gateLinkSquaredDistance = math.lengthsq(position - registeredPosition);
                    if (gateLinkSquaredDistance < nearestLinkSquaredDistance)
                    {
                        registrationLinkIndex = currentSearchLinkIndex;
                        tempRegistration = registration;
                        tempPosition = registeredPosition;
                        nearestLinkSquaredDistance = gateLinkSquaredDistance;
                        eligibleRouteId = currentSearch.route;

                        // The break leaves the whole walk, so the kept link is the first eligible
                        // one in breadth-first order, which is not necessarily the nearest.
                        if (stopOnFirstEligibleResult)
                        {
                            break;
                        }
                    }
                }

                // At an intersection the direction is reset to 0, so the walk branches both ways
                // there; on ordinary links it keeps travelling in the direction it arrived.
                var originGateLinkOfSearch = 0;
                if (!racingLine.IsLinkAnIntersection(currentSearchLinkIndex))
                {
                    originGateLinkOfSearch = currentSearch.direction;
                }

                if (originGateLinkOfSearch == 0 || originGateLinkOfSearch == 1)
                {
                    ref var forwardConnections = ref racingLine.GetLinkForwardConnectionFromIndex(currentSearchLinkIndex);
                    for (int i = 0, length = forwardConnections.Length; i < length; i++)
                    {
                        var connectedRouteId = forwardConnections[i].route;
                        var connectedLinkId = forwardConnections[i].link;

                        // Skips the link this item was reached from.
                        if (connectedLinkId == currentSearch.origin)
                            continue;
                        // Another route is entered only while none of its links have been
                        // processed yet, so each side route is entered only from connections found
                        // before the walk first visits it.
                        if (connectedRouteId != currentSearch.route &&
                            routeGateLinksCount[(int)connectedRouteId.value] != remainingRouteGateLinksCount[(int)connectedRouteId.value])
                            continue;
                        // Same-route neighbours inherit forward-only travel; a link on another
                        // route gets 0 so that route is explored both ways from the entry point.
                        var sameRoute = connectedRouteId == currentSearch.route ? 1 : 0;
                        routeLinksToCheck.Enqueue(new LinkSearch(sameRoute, connectedRouteId, connectedLinkId, currentSearch.link));
                    }
                }

                if (originGateLinkOfSearch == 0 || originGateLinkOfSearch == -1)
                {
                    ref var backwardConnections = ref racingLine.GetLinkBackwardConnectionFromIndex(currentSearchLinkIndex);
                    for (int i = 0, length = backwardConnections.Length; i < length; i++)
                    {
                        var connectedRouteId = backwardConnections[i].route;
                        var connectedLinkId = backwardConnections[i].link;

                        if (connectedLinkId == currentSearch.origin)
                            continue;
                        if (connectedRouteId != currentSearch.route &&
                            routeGateLinksCount[(int)connectedRouteId.value] != remainingRouteGateLinksCount[(int)connectedRouteId.value])
                            continue;
                        // Backward counterpart: same-route neighbours continue backward only,
                        // while other routes are explored both ways.
                        var sameRoute = connectedRouteId == currentSearch.route ? -1 : 0;
                        routeLinksToCheck.Enqueue(new LinkSearch(sameRoute, connectedRouteId, connectedLinkId, currentSearch.link));
                    }
                }

                // Each processed item uses one unit of its route's budget; the skip check above
                // keeps the counter from going below zero.
                var currentSearchRoute = currentSearch.route.value;
                var remainingGatesCount = remainingRouteGateLinksCount[currentSearchRoute];
                remainingRouteGateLinksCount[currentSearchRoute] = remainingGatesCount - 1;
                
                dequeued = routeLinksToCheck.TryDequeue(out firstSearchedLink);
            }

            // Unlike TryRegisterOnRoute, the result stores the projected point from the
            // eligibility test rather than recomputing an approximate position.
            if (registrationLinkIndex != -1)
            {
                var racingLineRegistrationData = new RacingLineRegistrationData(racingLine.GetGateLinkId(registrationLinkIndex), tempRegistration);

                registrationDataResult = new RacingLineRegistrationDataResult(racingLineRegistrationData, tempPosition, nearestLinkSquaredDistance, eligibleRouteId);
            }
            
            return RacingLineRegistrationDataResult.IsNotNull(registrationDataResult);
        }
        
        
        
        static readonly ProfilerMarker _initMarker = new ProfilerMarker(ProfilerCategory.Ai, "TryUpdateRacingLineRegistration.Init");
        static readonly ProfilerMarker _forwardUpdateMarker = new ProfilerMarker(ProfilerCategory.Ai, "TryUpdateRacingLineRegistration.ForwardUpdate");
        static readonly ProfilerMarker _backwardUpdateMarker = new ProfilerMarker(ProfilerCategory.Ai, "TryUpdateRacingLineRegistration.BackwardUpdate");
        
        
        
        /// <summary>
        /// Registers on toRouteId in the stretch that ends at its intersection with fromRouteId and
        /// starts up to maxBackwardLinkIndexOffset links earlier.
        /// </summary>
        static bool TryRegisterFromIntersectionBackward(in float3 position,
                                                        in RacingLine racingLine,
                                                        in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                                        in RacingLineRouteId fromRouteId,
                                                        in RacingLineRouteId toRouteId,
                                                        int maxBackwardLinkIndexOffset,
                                                        out RacingLineRegistrationDataResult registrationDataResult)
        {
            // When both routes are the same there is no intersection, so the route's last link
            // serves as the end of the range.
            var foundGateLinkIds = racingLine.GetRouteGatesLinksIds(toRouteId);
            var intersectionLinkId = foundGateLinkIds.toGateLinkId;
            // Different routes without intersection data give NULL and false immediately.
            if (fromRouteId != toRouteId &&
                !RacingLineHelpers.TryGetRouteIntersectionData(racingLine, fromRouteId, toRouteId, out _, out _, out intersectionLinkId))
            {
                registrationDataResult = RacingLineRegistrationDataResult.NULL;
                return false;
            }
                
            // The start is clamped to the route's first link. With the intersection at index 40,
            // offset 30 and the route starting at 25, the range is max(10,25)=25 through 40.
            var gateLinkFromIndex = racingLine.GetGateLinkIndex(intersectionLinkId) - maxBackwardLinkIndexOffset;
            var fromGateLinkIndex_secondPass = math.max(gateLinkFromIndex, racingLine.GetGateLinkIndex(foundGateLinkIds.fromGateLinkId));
            var fromGateLinkId_secondPass = racingLine.GetGateLinkId(fromGateLinkIndex_secondPass);

            // The intersection link is included because the range is inclusive.
            registrationDataResult = TryRegisterOnRoute(in position,
                                                        in racingLine,
                                                        in toRouteId,
                                                        in fromGateLinkId_secondPass,
                                                        in intersectionLinkId,
                                                        in racingLineRegistrationParameters);
            return RacingLineRegistrationDataResult.IsNotNull(registrationDataResult);
        }
        
        /// <summary>
        /// Registers on toRouteId from its intersection with fromRouteId forward, up to
        /// maxForwardLinkIndexOffset links, clamped to the route's last link.
        /// </summary>
        static bool TryRegisterFromIntersectionForward(in float3 position,
                                                       in RacingLine racingLine,
                                                       in RacingLineRegistrationParameters racingLineRegistrationParameters,
                                                       in RacingLineRouteId fromRouteId,
                                                       in RacingLineRouteId toRouteId,
                                                       int maxForwardLinkIndexOffset,
                                                       out RacingLineRegistrationDataResult registrationDataResult)
        {
            var foundGateLinkIds = racingLine.GetRouteGatesLinksIds(toRouteId);
            // The same-route case starts at the route's first link.
            var intersectionLinkId = foundGateLinkIds.fromGateLinkId;
            if (fromRouteId != toRouteId &&
                !RacingLineHelpers.TryGetRouteIntersectionData(racingLine, fromRouteId, toRouteId, out _, out _, out intersectionLinkId))
            {
                registrationDataResult = RacingLineRegistrationDataResult.NULL;
                return false;
            }
                
            // With the intersection at index 12, offset 100 and the route ending at 60, the range
            // is 12 through min(112,60)=60.
            var gateLinkToIndex = racingLine.GetGateLinkIndex(intersectionLinkId) + maxForwardLinkIndexOffset;
            var toGateLinkIndex_secondPass = math.min(gateLinkToIndex, racingLine.GetGateLinkIndex(foundGateLinkIds.toGateLinkId));
            var toGateLinkId_secondPass = racingLine.GetGateLinkId(toGateLinkIndex_secondPass);

            registrationDataResult = TryRegisterOnRoute(in position,
                                                        in racingLine,
                                                        in toRouteId,
                                                        in intersectionLinkId,
                                                        in toGateLinkId_secondPass,
                                                        in racingLineRegistrationParameters);
            return RacingLineRegistrationDataResult.IsNotNull(registrationDataResult);
        }
        
        /// <summary>
        /// Registers over a route's full link range.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static RacingLineRegistrationDataResult TryRegisterOnRoute(in float3 position,
                                                                            in RacingLine racingLine,
                                                                            in RacingLineRouteId routeId,
                                                                            in RacingLineRegistrationParameters racingLineRegistrationParameters)
        {
            var routeGateLinkIds = racingLine.GetRouteGatesLinksIds(routeId);

            return TryRegisterOnRoute(in position,
                                      in racingLine,
                                      in routeId,
                                      in routeGateLinkIds.fromGateLinkId,
                                      in routeGateLinkIds.toGateLinkId,
                                      in racingLineRegistrationParameters);
        }

        /// <summary>
        /// Scans gate links by index from fromGateLinkId to toGateLinkId inclusive, and keeps the
        /// closest eligible link, or the first eligible one when StopOnFirstEligibleResult is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static RacingLineRegistrationDataResult TryRegisterOnRoute(in float3 position,
                                                                            in RacingLine racingLine,
                                                                            in RacingLineRouteId routeId,
                                                                            in RacingLineGateLinkId fromGateLinkId,
                                                                            in RacingLineGateLinkId toGateLinkId,
                                                                            in RacingLineRegistrationParameters racingLineRegistrationParameters)
        {
            ref var gateWorldPositions = ref racingLine.GetGatePositionsArray();
            ref var gateWorldUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var gateRightDirections = ref racingLine.GetGateRightDirectionArray();
            ref var gateLinks = ref racingLine.GetGateLinksArray();
            ref var gateWorldNormals = ref racingLine.GetGateNormalsArray();
            ref var gateWorldWaypoints = ref racingLine.GetGateWaypointsArray();

            // The loop assumes the start index is not above the end index; otherwise no link is
            // tested and NULL is returned.
            var gateLinksIndicesInRoute = new int2
            {
                x = racingLine.GetGateLinkIndex(fromGateLinkId),
                y = racingLine.GetGateLinkIndex(toGateLinkId)
            };

            var registrationLinkIndex = -1;
            var tempRegistration = 0f;
            var nearestLinkSquaredDistance = float.MaxValue;

            for (int i = gateLinksIndicesInRoute.x, length = gateLinksIndicesInRoute.y; i <= length; i++)
            {
                // Link gate ids are mapped to gate indices before indexing the per-gate arrays.
                var currentGate = racingLine.GetGateIndex(gateLinks[i].currentGate);
                var nextGate = racingLine.GetGateIndex(gateLinks[i].nextGate);

                if (RacingLineAnalysisHelpers.IsGateLinkEligible(position,
                                                                 gateWorldPositions[currentGate],
                                                                 gateWorldPositions[nextGate],
                                                                 gateWorldUpDirections[currentGate],
                                                                 gateWorldUpDirections[nextGate],
                                                                 gateRightDirections[currentGate],
                                                                 gateRightDirections[nextGate],
                                                                 gateWorldNormals[currentGate],
                                                                 gateWorldNormals[nextGate],
                                                                 gateWorldWaypoints[currentGate].TrackLimits,
                                                                 gateWorldWaypoints[nextGate].TrackLimits,
                                                                 in racingLineRegistrationParameters.GateLinkRegistrationParameters,
                                                                 out var registration,
                                                                 out var projectedPosition))
                {
                    // Only links accepted by the eligibility helper are compared, by squared
                    // distance between the position and its projection on the link.
                    var gateLinkSquaredDistance = math.lengthsq(position - projectedPosition);
                    if (gateLinkSquaredDistance < nearestLinkSquaredDistance)
                    {
                        registrationLinkIndex = i;
                        tempRegistration = registration;
                        nearestLinkSquaredDistance = gateLinkSquaredDistance;

                        // Any eligible link with a finite distance beats the initial
                        // float.MaxValue, so this break fires on the first such link.
                        if (racingLineRegistrationParameters.StopOnFirstEligibleResult)
                            break;
                    }
                }
            }

            // No eligible link in the range gives NULL, which callers detect with IsNotNull.
            if (registrationLinkIndex < 0)
            {
                return RacingLineRegistrationDataResult.NULL;
            }
                        

            var finalRegistrationData = new RacingLineRegistrationData(racingLine.GetGateLinkId(registrationLinkIndex), tempRegistration);
            // The stored position is rebuilt from the link and registration value, while the
            // stored distance was measured to the projected point, so the two may differ slightly.
            var registeredPosition = RacingLineHelpers.GetApproximatePosition(racingLine, finalRegistrationData);
            var result = new RacingLineRegistrationDataResult(finalRegistrationData,
                                                              registeredPosition,
                                                              nearestLinkSquaredDistance,
                                                              routeId);

            return result;
        }
    }
}
