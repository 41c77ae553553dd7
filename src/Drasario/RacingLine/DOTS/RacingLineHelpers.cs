/*
 * Stateless helpers that answer geometric and topological questions about a point registered on a
 * racing line, where a registration pairs a gate link id with a longitudinal registration, a
 * 0-to-1 weight between that link's start gate and end gate. Positions, limit offsets and widths
 * are linearly blended between the two gates' stored values, while right, normal and up directions
 * go through MathUtils.Slerp. Link searches scan the racing line's gate link blob array by index
 * over inclusive ranges; a range whose start index lies past its end index is read as wrapping
 * around a looping route and is split into two scans. Normalized distances are kept in the 0-to-1
 * range and wrapped across the 1-to-0 seam. Zone, curve and data point lookups build on these link
 * searches, and none of the helpers keeps state between calls.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
    /// <summary>
    /// All data comes from the RacingLine passed in, or from blob array refs taken from it, so
    /// callers that query many items can fetch the arrays once and use the overloads that take them
    /// by ref.
    /// </summary>
    public static class RacingLineHelpers
    {
        /// <summary>
        /// Magnitude limit for ClampNormalizedDistance: inputs at or beyond plus or minus 100
        /// return 0 instead of being wrapped, so 150.3 gives 0 rather than 0.3.
        /// </summary>
        private const float MAX_VALID_UNCLAMPED_NORMALIZED_DISTANCE = 100f;

        /// <summary>
        /// Evaluates a quadratic Bezier between two gates with de Casteljau's method: two lerps
        /// toward and away from one control point, then a lerp between those two results.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetSimpleQuadraticBezierPosition(float3 gatePositionA, float3 gateNormalA, float3 gatePositionB, float3 gateNormalB, float longitudinalRegistration)
        {
            // Vector from gate A to gate B; half of it gives the midpoint that the control point
            // is built on.
            float3 toGateWorld = gatePositionB - gatePositionA;
            // The control point is the midpoint pushed by twice the difference of the gate
            // normals, so equal normals give a straight segment. Example: A (0,0,0), B (10,0,0)
            // and equal normals give control (5,0,0), and a registration of 0.5 then yields
            // (5,0,0).
            float3 bezierControlPoint = gatePositionA + (0.5f * toGateWorld) + ((gateNormalA - gateNormalB) * 2f);

            // First de Casteljau level: the points at the same registration along A to control and
            // along control to B.
            float3 lhs = math.lerp(gatePositionA, bezierControlPoint, longitudinalRegistration);
            float3 rhs = math.lerp(bezierControlPoint, gatePositionB, longitudinalRegistration);

            // The final lerp gives a point on the curve; a registration of 0 returns gate A and 1
            // returns gate B.
            return math.lerp(lhs, rhs, longitudinalRegistration);
        }
        
        /// <summary>
        ///  Returns true wether racingLineRegistrationData is on given racing line curve
        /// </summary>
        public static bool IsRegistrationInZone(in RacingLineRegistrationData racingLineRegistrationData, in RacingLineRouteId currentRouteId, RacingLineZone zone, int zoneIndex, RacingLine racingLine)
        {
            // The route check runs first, so a registration on a different route is rejected
            // without computing any distance.
            RacingLineRouteId zoneRouteId = racingLine.GetZoneRouteId(zoneIndex);
            if (currentRouteId != zoneRouteId)
            {
                return false;
            }
            
            // Zone bounds are the main-line normalized distances of the zone's start gate and end
            // gate.
            float fromNormalizedDistance = racingLine.GetNormalizedDistance(zone.zoneStartGateId);
            float toNormalizedDistance = racingLine.GetNormalizedDistance(zone.zoneEndGateId);
            
            // Resolved through the registration's link gates and longitudinal registration,
            // wrapped across the seam when needed.
            float normalizedDistance = GetNormalizedDistance(racingLineRegistrationData, racingLine);
            
            // Both bounds are inclusive, so for a zone spanning 0.2 to 0.4 a registration at
            // exactly 0.4 is inside.
            return normalizedDistance >= fromNormalizedDistance && normalizedDistance <= toNormalizedDistance;
        }
        
        /// <summary>
        /// Batch form of GetApproximatePosition. Entry i of registrationDataList writes slot i of
        /// positionsDataArray, so the array must hold at least as many elements as the list. The
        /// result is a straight-line blend between the link's gates, not the Bezier curve.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetApproximatePositions(in RacingLine racingLine, in NativeList<RacingLineRegistrationData> registrationDataList, ref NativeArray<float3> positionsDataArray)
        {
            // The blob array refs are taken once and reused for every registration instead of
            // being looked up again inside the loop.
            ref BlobArray<RacingLineGateLink> links = ref racingLine.GetGateLinksArray();
            ref BlobArray<float3> gateLinkPositions = ref racingLine.GetGatePositionsArray();
            
            for (int i = 0, iEnd = registrationDataList.Length; i < iEnd; i++)
            {
                RacingLineRegistrationData data = registrationDataList[i];
                // Link id goes to link index, then to the from and to gate positions of that link.
                GateLinksPosition racingLinePositions = racingLine.GetGateLinkPositionsFromIndex(racingLine.GetGateLinkIndex(data.linkId), ref links, ref gateLinkPositions);
                float3 approximateGatePosition = GetApproximateGatePosition(racingLinePositions.fromGatePosition, racingLinePositions.toGatePosition, data.longitudinalRegistration);

                // Output order mirrors input order.
                positionsDataArray[i] = approximateGatePosition;
            }
        }
        
        /// <summary>
        /// Single-registration version: finds the link's two gate positions and blends them by the
        /// registration weight.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetApproximatePosition(RacingLine racingLine, RacingLineRegistrationData registrationData)
        {
            GateLinksPosition racingLinePositions = racingLine.GetGateLinkPositions(registrationData.linkId);
            float3 approximateGatePosition = GetApproximateGatePosition(racingLinePositions.fromGatePosition, racingLinePositions.toGatePosition, registrationData.longitudinalRegistration);
            
            return approximateGatePosition;
        }
        
        /// <summary>
        /// Plain lerp with no clamping: 0 gives the start gate, 1 the end gate, and 0.25 between
        /// (0,0,0) and (8,0,0) gives (2,0,0). Values outside 0 to 1 extrapolate past the gates.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetApproximateGatePosition(float3 startGatePosition, float3 endGatePosition, float longitudinalRegistration)
        {
            return math.lerp(startGatePosition, endGatePosition, longitudinalRegistration);
        }
        
        /// <summary>
        /// Convenience overload that fetches the gate link array from the racing line itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RacingLineGateLinkId GetFirstLinkFromGateId(RacingLineGateId gateId, RacingLine racingLine)
        {
            return GetFirstLinkFromGateId(gateId, racingLine, ref racingLine.GetGateLinksArray());
        }
        
        /// <summary>
        /// Linear scan over the whole link array, regardless of route. When several links share the
        /// same current gate, the one with the lowest index wins.
        /// </summary>
        public static RacingLineGateLinkId GetFirstLinkFromGateId(RacingLineGateId gateId, RacingLine racingLine, ref BlobArray<RacingLineGateLink> linksArray)
        {
            for (int i = 0; i < linksArray.Length; ++i)
            {
                // A match is a link whose current gate is the requested gate.
                if (linksArray[i].currentGate == gateId)
                {
                    return racingLine.GetGateLinkId(i);
                }
            }
            
            // NULL tells the caller that no link in the array starts at this gate.
            return RacingLineGateLinkId.NULL;
        }

        /// <summary>
        /// Searches only the given route by taking its first and last link as the search range.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkFromGateIdOnRoute(RacingLineGateId gateId, RacingLine racingLine, RacingLineRouteId routeId, out RacingLineGateLinkId foundLinkId)
        {
            RacingLineRoute route = racingLine.GetRoute(routeId);
            // The route's own bounds are passed as both ends of the range, so a wrapped scan
            // cannot happen here: the from index never exceeds the to index for a well-formed
            // route.
            return TryGetLinkFromGateIdOnSameRoute(gateId, racingLine, ref racingLine.GetGateLinksArray(), route.fromGateLinkId, route.toGateLinkId, out foundLinkId);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkFromGateIdOnSameRoute(RacingLineGateId gateId, RacingLine racingLine, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, out RacingLineGateLinkId foundLinkId)
        {
            return TryGetLinkFromGateIdOnSameRoute(gateId, racingLine, ref racingLine.GetGateLinksArray(), fromLink, toLink, out foundLinkId);
        }
        
        /// <summary>
        /// Finds the first link whose current gate is gateId inside the inclusive link range from
        /// fromLink to toLink. If fromLink's index is past toLink's index, the range wraps on
        /// fromLink's route. Example: route indices 10 to 19, from 17, to 12 scans 17, 18, 19 and
        /// then 10, 11, 12.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkFromGateIdOnSameRoute(RacingLineGateId gateId, RacingLine racingLine, ref BlobArray<RacingLineGateLink> linksArray, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, out RacingLineGateLinkId foundLinkId)
        {
            int indexFrom =  racingLine.GetGateLinkIndex(fromLink);
            int indexTo =  racingLine.GetGateLinkIndex(toLink);

            // Set before any branch so the out value is NULL on every failing path, including when
            // the route lookup below fails.
            foundLinkId = RacingLineGateLinkId.NULL;
            
            // A forward range needs only one contiguous scan.
            if (indexFrom <= indexTo)
            {
                for (int i = indexFrom; i <= indexTo; ++i)
                {
                    if (linksArray[i].currentGate == gateId)
                    {
                        foundLinkId = racingLine.GetGateLinkId(i);
                        break;
                    } 
                }
            }
            else if (racingLine.TryGetRouteIdFromLink(fromLink, out RacingLineRouteId routeId))
            {
                // The route is needed for its first and last link indices, which bound the two
                // halves of the wrapped scan.
                RacingLineRoute route = racingLine.GetRoute(routeId);
                int startIndex = racingLine.GetGateLinkIndex(route.fromGateLinkId);
                int endIndex = racingLine.GetGateLinkIndex(route.toGateLinkId);

                // First half of the wrap: from the start of the range to the last link of the
                // route.
                for (int i = indexFrom; i <= endIndex; ++i)
                {
                    if (linksArray[i].currentGate == gateId)
                    {
                        foundLinkId = racingLine.GetGateLinkId(i);
                        break;
                    }
                }
                
                // The second half runs only when the first half found nothing, so a match nearer
                // to fromLink takes precedence.
                if (foundLinkId == RacingLineGateLinkId.NULL)
                {
                    // Second half of the wrap: from the route's first link up to the end of the
                    // range.
                    for (int i = startIndex; i <= indexTo; ++i)
                    {
                        if (linksArray[i].currentGate == gateId)
                        {
                            foundLinkId = racingLine.GetGateLinkId(i);
                            break;
                        }
                    }
                }
            }

            // Success is reported by whether any scan set the out value.
            return foundLinkId != RacingLineGateLinkId.NULL;
        }

        /// <summary>
        /// Like TryGetLinkFromGateIdOnSameRoute but across two routes. It scans fromRoute from
        /// fromLink up to the last link before the junction, then, if nothing matched, scans
        /// toRoute from the first link after the junction up to toLink. Each half may wrap only
        /// when its route loops; otherwise that case returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkFromGateId(RacingLineGateId gateId, RacingLine racingLine, ref BlobArray<RacingLineGateLink> linksArray, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, RacingLineRouteId fromRouteId, RacingLineRouteId toRouteId, out RacingLineGateLinkId foundLinkId, out RacingLineGateId intersectionGateId)
        {
            // Initialized first so it is NULL on the early returns below.
            foundLinkId = RacingLineGateLinkId.NULL;
            
            // The junction links between the two routes bound both halves of the search, so
            // without them there is nothing to search.
            if (!TryGetRouteIntersectionData(racingLine, fromRouteId, toRouteId, out intersectionGateId, out RacingLineGateLinkId lastLinkIdOnStartRoute, out RacingLineGateLinkId firstLinkIdOnDestinationRoute))
            {
                return false;
            }
            
            RacingLineRoute fromRoute = racingLine.GetRoute(fromRouteId);
            RacingLineRoute toRoute = racingLine.GetRoute(toRouteId);

            bool isFromRouteLooping = racingLine.IsRouteLooping(fromRouteId);
            bool isToRouteLooping = racingLine.IsRouteLooping(toRouteId);
            
            // Indices of the range ends and of the junction links, compared below to choose
            // between a straight scan and a wrapped one.
            int indexFrom = racingLine.GetGateLinkIndex(fromLink);
            int indexTo = racingLine.GetGateLinkIndex(toLink);
            int indexIntersectionFrom = racingLine.GetGateLinkIndex(firstLinkIdOnDestinationRoute);
            int indexIntersectionTo = racingLine.GetGateLinkIndex(lastLinkIdOnStartRoute);

            // fromLink sits at or before the junction link on the start route, so one forward scan
            // covers this half.
            if (indexFrom <= indexIntersectionTo)
            {
                for (int i = indexFrom; i <= indexIntersectionTo; ++i)
                {
                    if (linksArray[i].currentGate == gateId)
                    {
                        foundLinkId = racingLine.GetGateLinkId(i);
                        break;
                    } 
                }
            }
            else
            {
                // Reaching the junction from a later index needs a wrap, which is possible only on
                // a looping start route. This returns false without searching the destination
                // route at all.
                if (!isFromRouteLooping)
                {
                    return false;
                }
                
                // Only the last index of the start route is read by the scan below; the first
                // index starts the second half of the wrap.
                int startIndexStartRoute = racingLine.GetGateLinkIndex(fromRoute.fromGateLinkId);
                int endIndexStartRoute = racingLine.GetGateLinkIndex(fromRoute.toGateLinkId);

                for (int i = indexFrom; i <= endIndexStartRoute; ++i)
                {
                    if (linksArray[i].currentGate == gateId)
                    {
                        foundLinkId = racingLine.GetGateLinkId(i);
                        break;
                    }
                }
                
                // Second half of the start-route wrap, run only when the first half found no
                // match.
                if (foundLinkId == RacingLineGateLinkId.NULL)
                {
                    for (int i = startIndexStartRoute; i <= indexIntersectionTo; ++i)
                    {
                        if (linksArray[i].currentGate == gateId)
                        {
                            foundLinkId = racingLine.GetGateLinkId(i);
                            break;
                        }
                    }
                }
            }

            // The destination route is searched only when the start route gave no match, so a hit
            // before the junction takes precedence.
            if (foundLinkId == RacingLineGateLinkId.NULL)
            {
                // toLink lies at or after the first destination link, so one forward scan covers
                // the destination half.
                if (indexIntersectionFrom <= indexTo)
                {
                    for (int i = indexIntersectionFrom; i <= indexTo; ++i)
                    {
                        if (linksArray[i].currentGate == gateId)
                        {
                            foundLinkId = racingLine.GetGateLinkId(i);
                            break;
                        }
                    } 
                }
                else
                {
                    // A wrapped range on a non-looping destination route cannot be walked, so the
                    // search fails.
                    if (!isToRouteLooping)
                    {
                        return false;
                    }

                    int startIndexEndRoute = racingLine.GetGateLinkIndex(toRoute.fromGateLinkId); // could be changed by a cached look up for each route match
                    int endIndexEndRoute = racingLine.GetGateLinkIndex(toRoute.toGateLinkId);

                    // First half of the destination wrap: from the junction up to the destination
                    // route's last link.
                    for (int i = indexIntersectionFrom; i <= endIndexEndRoute; ++i)
                    {
                        if (linksArray[i].currentGate == gateId)
                        {
                            foundLinkId = racingLine.GetGateLinkId(i);
                            break;
                        }
                    }

                    
                    // Second half of the destination wrap, from the route's first link up to
                    // toLink.
                    if (foundLinkId == RacingLineGateLinkId.NULL)
                    {
                        for (int i = startIndexEndRoute; i <= indexTo; ++i)
                        {
                            if (linksArray[i].currentGate == gateId)
                            {
                                foundLinkId = racingLine.GetGateLinkId(i);
                                break;
                            }
                        }
                    }
                }
            }            
            
            // True whenever any of the scans above set the out value.
            return foundLinkId != RacingLineGateLinkId.NULL;
        }

        /// <summary>
        /// Finds the link where fromRoute hands over to toRoute. A junction link is chosen by which
        /// route loops; its from gate is then located on the start route and its to gate on the
        /// destination route. Two looping routes are rejected.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetRouteIntersectionData(RacingLine racingLine, RacingLineRouteId fromRouteId, RacingLineRouteId toRouteId, out RacingLineGateId intersectionGateId, out RacingLineGateLinkId lastLinkIdOnStartRoute, out RacingLineGateLinkId firstLinkIdOnDestinationRoute)
        {
            // Every out value starts as NULL, so failing returns leave them in that state.
            intersectionGateId = RacingLineGateId.NULL;
            lastLinkIdOnStartRoute = RacingLineGateLinkId.NULL;
            firstLinkIdOnDestinationRoute = RacingLineGateLinkId.NULL;

            RacingLineRoute fromRoute = racingLine.GetRoute(fromRouteId);
            RacingLineRoute toRoute = racingLine.GetRoute(toRouteId);

            bool isFromRouteLooping = racingLine.IsRouteLooping(fromRouteId);
            bool isToRouteLooping = racingLine.IsRouteLooping(toRouteId);

            // When both routes loop, this method picks no junction link and returns false.
            if (isFromRouteLooping && isToRouteLooping)
            {
                return false;
            }

            // The junction link is the destination route's first link unless only the destination
            // route loops, in which case it is the start route's last link.
            GateLinkGatesIds gateLinkGatesIds;
            if (isFromRouteLooping)
            {
                // Leaving a loop: the branch route's first link connects the two routes.
                gateLinkGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(racingLine.GetGateLinkIndex(toRoute.fromGateLinkId));
            }
            else if (isToRouteLooping)
            {
                // Joining a loop: the start route's last link leads into the looping route.
                gateLinkGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(racingLine.GetGateLinkIndex(fromRoute.toGateLinkId));
            }
            else
            {
                // Two non-looping routes: as when leaving a loop, the destination route's first
                // link is used.
                gateLinkGatesIds = racingLine.GetGateLinkGatesIdsFromIndex(racingLine.GetGateLinkIndex(toRoute.fromGateLinkId));
            }

            // The junction link's from gate must lie on the start route; the link found there
            // becomes the last link used on the start route.
            if (!TryGetLinkFromGateIdOnSameRoute(gateLinkGatesIds.fromGateId, racingLine, fromRoute.fromGateLinkId, fromRoute.toGateLinkId, out lastLinkIdOnStartRoute))
            {
                return false;
            }
            
            // The junction link's to gate must lie on the destination route; the link found there
            // becomes the first link used on the destination route.
            if (!TryGetLinkFromGateIdOnSameRoute(gateLinkGatesIds.toGateId, racingLine, toRoute.fromGateLinkId, toRoute.toGateLinkId, out firstLinkIdOnDestinationRoute))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Resolves the routes of both links first. If either has no route, the direction is 0 and
        /// the result is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkSequenceDirection(RacingLine racingLine, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, out int sequenceDirection)
        {
            if (racingLine.TryGetRouteIdFromLink(fromLink, out RacingLineRouteId fromRouteId) && racingLine.TryGetRouteIdFromLink(toLink, out RacingLineRouteId toRouteId))
            {
                return TryGetLinkSequenceDirection(racingLine, fromLink, toLink, fromRouteId, toRouteId, out sequenceDirection);
            }

            sequenceDirection = 0;
            
            return false;
        }
        
        /// <summary>
        /// Gives -1, 0 or +1 as the sign of the shortest link delta on a shared route; on a looping
        /// route that delta may be the way around the seam.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetLinkSequenceDirection(RacingLine racingLine, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, RacingLineRouteId fromRouteId, RacingLineRouteId toRouteId, out int sequenceDirection)
        {
            // A direction is only defined when both links are on the same route.
            if (fromRouteId == toRouteId)
            {
                sequenceDirection = math.sign(GetBestDeltaLinkInRoute(racingLine, fromLink, toLink, toRouteId));
                return true;
            }

            // Links on different routes give direction 0 and false.
            sequenceDirection = 0;
            
            return false;
        }

        /// <summary>
        /// Tells whether linkId lies on the path from fromLinkId to toLinkId. Link ids are compared
        /// with their ordering operators, so ids are assumed to increase along a route.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsGateLinkInLinkInterval(RacingLineGateLinkId linkId, RacingLine racingLine, RacingLineGateLinkId fromLinkId, RacingLineGateLinkId toLinkId)
        {
            // If either end of the interval has no route, nothing can be in it.
            if (!racingLine.TryGetRouteIdFromLink(fromLinkId, out RacingLineRouteId fromLinkRouteId) || !racingLine.TryGetRouteIdFromLink(toLinkId, out RacingLineRouteId toLinkRouteId))
            {
                return false;
            }

            // With both ends on one route, the interval is either a plain range or wraps across
            // the route's seam.
            if (fromLinkRouteId == toLinkRouteId)
            {
                // same routes
                if (racingLine.TryGetRouteIdFromLink(linkId, out RacingLineRouteId linkRouteId))
                {
                    // An end before the start means the interval wraps, for example from 17 to 12
                    // on a route whose links run from 10 to 19.
                    bool looping = toLinkId < fromLinkId;
                    // Wrapping is honoured only when the tested link's route loops; otherwise the
                    // wrapped case falls through to false.
                    bool isLooping = racingLine.IsRouteLooping(linkRouteId);

                    // With a wrap, the interval is the union of the tail of the route after the
                    // start and the head of the route before the end.
                    if (looping)
                    {
                        // In the 10 to 19 example with from 17 and to 12, link 18 and link 11 are
                        // inside and link 14 is not.
                        if (isLooping)
                        {
                            RacingLineRoute route = racingLine.GetRoute(linkRouteId);
                            return (linkId >= fromLinkId && linkId <= route.toGateLinkId) || (linkId >= route.fromGateLinkId && linkId <= toLinkId);
                        }
                    }
                    else
                    {
                        // Without a wrap the check is an inclusive range: from 12 to 17 accepts
                        // 12, 15 and 17.
                        return linkId >= fromLinkId && linkId <= toLinkId;
                    }
                }
            }
            else
            {
                // different routes, check intersecting gateLink
                if (!TryGetRouteIntersectionData(racingLine, fromLinkRouteId, toLinkRouteId,
                        out RacingLineGateId intersectionGateId, out RacingLineGateLinkId lastLinkOnStartRoute, out RacingLineGateLinkId firstLinkOnDestinationRoute))
                {
                    // Without a junction the two routes cannot form one interval.
                    return false;
                }
                
                // The tested link must be on one of the two routes; a link on any third route
                // gives false.
                if (racingLine.TryGetRouteIdFromLink(linkId, out RacingLineRouteId linkRouteId))
                {
                    // On the start route the interval runs from the start link to the last link
                    // before the junction.
                    if (linkRouteId == fromLinkRouteId)
                    {
                        return linkId >= fromLinkId && linkId <= lastLinkOnStartRoute;
                    }
                    else if (linkRouteId == toLinkRouteId)
                    {
                        // On the destination route the interval runs from the first link after the
                        // junction to the end link.
                        return linkId >= firstLinkOnDestinationRoute && linkId <= toLinkId;
                    }
                }
            }
            
            // Reached when the routes are unresolved, the tested link has no route, or a wrap
            // happens on a non-looping route.
            return false;
        }
        
        /// <summary>
        /// Registration overload: passes on the link id and weight.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetRightDirection(RacingLine racingLine, RacingLineRegistrationData registrationData)
        {
            return GetRightDirection(racingLine, registrationData.linkId, registrationData.longitudinalRegistration);
        }
        
        /// <summary>
        /// The link's two gate right directions are blended by the registration weight; the local
        /// names say up but hold right directions.
        /// </summary>
        public static float3 GetRightDirection(RacingLine racingLine, RacingLineGateLinkId linkId, float longitudinalRegistration)
        {
            // Gate ids of the link's two ends, which key the per-gate direction lookups.
            GateLinkGatesIds linkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            float3 startGateUp = racingLine.GetGateRightDirection(linkGatesIds.fromGateId);
            float3 endGateUp = racingLine.GetGateRightDirection(linkGatesIds.toGateId);

            return GetRightDirection(startGateUp, endGateUp, longitudinalRegistration);
        }
        
        /// <summary>
        /// Batch form of GetRightDirection. Slot i of registrationRightDirectionArray receives the
        /// direction for list entry i, so the array must be at least as long as the list.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetRightDirections(in RacingLine racingLine, in NativeList<RacingLineRegistrationData> registrationDataList, ref NativeArray<float3> registrationRightDirectionArray)
        {
            // Link and right-direction blob refs are taken once and reused by the static
            // index-based accessors inside the loop.
            ref BlobArray<RacingLineGateLink> links = ref racingLine.GetGateLinksArray();
            ref BlobArray<float3> rights = ref racingLine.GetGateRightDirectionArray();
            
            for (int i = 0, iEnd = registrationDataList.Length; i < iEnd; i++)
            {
                RacingLineRegistrationData data = registrationDataList[i];
                // Link id to link index, then to gate ids, then to gate indices, from which the
                // per-gate right directions are read.
                GateLinkGatesIds linkGatesIds = RacingLineBlob.GetGateLinkGatesIdsFromIndex(racingLine.GetGateLinkIndex(data.linkId), ref links);
                float3 startGateUp = RacingLine.GetGateRightDirectionFromIndex(racingLine.GetGateIndex(linkGatesIds.fromGateId), ref rights);
                float3 endGateUp = RacingLine.GetGateRightDirectionFromIndex(racingLine.GetGateIndex(linkGatesIds.toGateId), ref rights);
                float3  approximateGatePosition = GetRightDirection(startGateUp, endGateUp, data.longitudinalRegistration);

                // The variable named approximateGatePosition holds a direction, not a position.
                registrationRightDirectionArray[i] = approximateGatePosition;
            }
        }
        
        /// <summary>
        /// The right direction blend shared by the single and batch paths; it interpolates
        /// directions through MathUtils.Slerp rather than the plain lerp used for positions.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetRightDirection(float3 startGateRight, float3 endGateRight, float longitudinalRegistration)
        {
            return MathUtils.Slerp(startGateRight, endGateRight, longitudinalRegistration);
        }

        /// <summary>
        /// Registration overload of GetNormal.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetNormal(RacingLine racingLine, RacingLineRegistrationData registrationData)
        {
            return GetNormal(racingLine, registrationData.linkId, registrationData.longitudinalRegistration);
        }
        
        /// <summary>
        /// The gate normals at both ends of the link, blended by the registration weight.
        /// </summary>
        public static float3 GetNormal(RacingLine racingLine, RacingLineGateLinkId linkId, float longitudinalRegistration)
        {
            GateLinkGatesIds linkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            float3 startGateNormal = racingLine.GetGateNormal(linkGatesIds.fromGateId);
            float3 endGateNormal = racingLine.GetGateNormal(linkGatesIds.toGateId);

            return GetNormal(startGateNormal, endGateNormal, longitudinalRegistration);
        }

        /// <summary>
        /// Normals are blended through MathUtils.Slerp, the same interpolation used for right and
        /// up directions.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetNormal(float3 startGateNormal, float3 endGateNormal, float longitudinalRegistration)
        {
            return MathUtils.Slerp(startGateNormal, endGateNormal, longitudinalRegistration);
        }
        
        /// <summary>
        /// Registration overload of GetUp.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetUp(RacingLine racingLine, RacingLineRegistrationData registrationData)
        {
            return GetUp(racingLine, registrationData.linkId, registrationData.longitudinalRegistration);
        }
        
        /// <summary>
        /// The gate up directions at both ends of the link, blended by the registration weight.
        /// </summary>
        public static float3 GetUp(RacingLine racingLine, RacingLineGateLinkId linkId, float longitudinalRegistration)
        {
            GateLinkGatesIds linkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            float3 startGateUp = racingLine.GetGateUpDirection(linkGatesIds.fromGateId);
            float3 endGateUp = racingLine.GetGateUpDirection(linkGatesIds.toGateId);

            return GetUp(startGateUp, endGateUp, longitudinalRegistration);
        }

        /// <summary>
        /// Up directions use the same Slerp-based blend as normals and right directions.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetUp(float3 startGateUp, float3 endGateUp, float longitudinalRegistration)
        {
            return MathUtils.Slerp(startGateUp, endGateUp, longitudinalRegistration);
        }

        /// <summary>
        /// Racing limits are stored as a float2 per gate; the start and end gate pairs are blended
        /// at the registration weight.
        /// </summary>
        public static float2 GetWaypointRacingLimits(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData)
        {
            GateLinkGatesIds linkGatesIds = racingLine.GetGateLinkGatesIds(racingLineRegistrationData.linkId);
            RacingLineGateWaypoints startWaypoint = racingLine.GetWaypoint(linkGatesIds.fromGateId);
            RacingLineGateWaypoints endWaypoint = racingLine.GetWaypoint(linkGatesIds.toGateId);

            // Both components are lerped together, so x and y keep their meaning from the gate
            // data.
            return GetLerpedWaypointLimits(startWaypoint.RacingLimits, endWaypoint.RacingLimits, racingLineRegistrationData.longitudinalRegistration);
        }
        
        /// <summary>
        /// Same as GetWaypointRacingLimits but reads the gates' track limits.
        /// </summary>
        public static float2 GetWaypointTrackLimits(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData)
        {
            GateLinkGatesIds linkGatesIds = racingLine.GetGateLinkGatesIds(racingLineRegistrationData.linkId);
            RacingLineGateWaypoints startWaypoint = racingLine.GetWaypoint(linkGatesIds.fromGateId);
            RacingLineGateWaypoints endWaypoint = racingLine.GetWaypoint(linkGatesIds.toGateId);

            return GetLerpedWaypointLimits(startWaypoint.TrackLimits, endWaypoint.TrackLimits, racingLineRegistrationData.longitudinalRegistration);
        }

        /// <summary>
        /// Componentwise lerp without clamping: (-4, 4) and (-6, 6) at 0.5 give (-5, 5).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float2 GetLerpedWaypointLimits(float2 waypointLimitsA, float2 waypointLimitsB, float longitudinalRegistration)
        {
            return math.lerp(waypointLimitsA, waypointLimitsB, longitudinalRegistration);
        }

        
        /// <summary>
        /// Offsets the gate position along the gate's right direction by the stored right racing
        /// limit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetWaypointRightRacingLimitPosition(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            // The limit is a signed scalar along the right direction, so its sign decides which
            // side of the gate the point lands on.
            return position + (right * racingLine.GetWaypointRightRacingLimit(gateId));
        }
        
        /// <summary>
        /// Uses the same right vector as the right-side version; only the limit value differs, so
        /// the stored left limit's sign places the point.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetWaypointLeftRacingLimitPosition(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            return position + (right * racingLine.GetWaypointLeftRacingLimit(gateId));
        }
        
        /// <summary>
        /// Both racing limit points of one gate: c0 from limits.x and c1 from limits.y, each along
        /// the gate's right direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetWaypointRacingLimitPositions(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            float2 racingLimits = racingLine.GetWaypointRacingLimits(gateId);
            // Example: gate at (0,0,0), right (1,0,0), limits (-3, 5) give c0 (-3,0,0) and c1
            // (5,0,0).
            return new float3x2
            {
                c0 = position + (right * racingLimits.x),
                c1 = position + (right * racingLimits.y)
            };
        }
        
        /// <summary>
        /// The same pair of racing limit points, but at an arbitrary registration: lerped position,
        /// blended right direction and lerped limits from the link's two gates.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetLerpedWaypointRacingLimitPositions(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData)
        {
            // Straight-line position between the gates, consistent with the straight-line limit
            // blend below.
            float3 position = GetApproximatePosition(racingLine, racingLineRegistrationData);
            float3 right = GetRightDirection(racingLine, racingLineRegistrationData);
            float2 racingLimits = GetWaypointRacingLimits(racingLine, racingLineRegistrationData);

            return new float3x2
            {
                c0 = position + (right * racingLimits.x),
                c1 = position + (right * racingLimits.y)
            };
        }
            
        
        /// <summary>
        /// Track limit counterpart of GetWaypointRightRacingLimitPosition: position plus right
        /// direction times the stored right track limit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetWaypointRightTrackLimitPosition(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            return position + (right * racingLine.GetWaypointRightTrackLimit(gateId));
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3 GetWaypointLeftTrackLimitPosition(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            return position + (right * racingLine.GetWaypointLeftTrackLimit(gateId));
        }
        
        /// <summary>
        /// Both track limit points of one gate: c0 from x and c1 from y, each offset along the
        /// gate's right direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetWaypointTrackLimitPositions(RacingLine racingLine, RacingLineGateId gateId)
        {
            float3 position = racingLine.GetGatePosition(gateId);
            float3 right = racingLine.GetGateRightDirection(gateId);
            float2 limits = racingLine.GetWaypointTrackLimits(gateId);
            return new float3x2
            {
                c0 = position + (right * limits.x),
                c1 = position + (right * limits.y)
            };
        }
        
        /// <summary>
        /// Track limit pair at an arbitrary registration; the local name racingLimits holds the
        /// blended track limits.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float3x2 GetLerpedWaypointTrackLimitPositions(RacingLine racingLine, RacingLineRegistrationData racingLineRegistrationData)
        {
            float3 position = GetApproximatePosition(racingLine, racingLineRegistrationData);
            float3 right = GetRightDirection(racingLine, racingLineRegistrationData);
            float2 racingLimits = GetWaypointTrackLimits(racingLine, racingLineRegistrationData);

            return new float3x2
            {
                c0 = position + (right * racingLimits.x),
                c1 = position + (right * racingLimits.y)
            };
        }
        
        /// <summary>
        /// Signed number of links from fromLink to toLink, computed on raw id values. On a looping
        /// route it returns whichever of the forward and backward counts is shorter, crossing the
        /// seam when that is shorter.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetBestDeltaLinkInRoute(RacingLine racingLine, RacingLineGateLinkId fromLink, RacingLineGateLinkId toLink, RacingLineRouteId routeId)
        {
            // The route's first and last link ids bound the wrap-around arithmetic.
            RacingLineRoute route = racingLine.GetRoute(routeId);
            if(racingLine.IsRouteLooping(routeId))
            {
                // Forward count: to minus from when to is not behind from; otherwise the steps to
                // the route end, plus the steps from the route start, plus one for the seam. Route
                // 10 to 19, from 18, to 11 gives (11-10)+(19-18)+1 = 3.
                int forwardDelta = math.select(toLink.value - fromLink.value, toLink.value - route.fromGateLinkId.value + (route.toGateLinkId.value - fromLink.value) + 1, toLink.value < fromLink.value);
                // Backward count, negative: to minus from when to is not ahead; otherwise the same
                // seam sum with the roles swapped and negated. From 11 to 18 on route 10 to 19
                // gives -((11-10)+(19-18)+1) = -3.
                int backwardDelta = math.select(toLink.value - fromLink.value, -(fromLink.value - route.fromGateLinkId.value + (route.toGateLinkId.value - toLink.value) + 1), toLink.value > fromLink.value);
              
                // Compares magnitudes. From 18 to 11 has forward 3 against backward -7, so 3 is
                // returned; equal magnitudes, including from equal to to, return the backward
                // value.
                if (forwardDelta < -backwardDelta)
                { 
                    return forwardDelta;
                }
                
                return backwardDelta;
            }
            
            // Non-looping routes have no seam, so the plain difference is the only path.
            return toLink.value - fromLink.value;
        }

        /// <summary>
        /// Turns two signed distances, to the start gate plane and to the end gate plane, into a
        /// 0-to-1 position between them.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeRawLongitudinalRegistration(float projectedDistanceOnStartGateNormal,
            float projectedDistanceOnEndGateNormal)
        {
            // 0 on the start plane, 1 on the end plane. Example: 3 and -1 give 3 / (3 - (-1)) =
            // 0.75. Equal inputs make the denominator zero.
            return projectedDistanceOnStartGateNormal / (projectedDistanceOnStartGateNormal - projectedDistanceOnEndGateNormal);
        }
        
        /// <summary>
        /// Same ratio clamped to 0..1, so a point behind the start gate reads 0 and one past the
        /// end gate reads 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeLongitudinalRegistration(float projectedDistanceOnStartGateNormal,
            float projectedDistanceOnEndGateNormal)
        {
            return math.clamp(ComputeRawLongitudinalRegistration(projectedDistanceOnStartGateNormal, projectedDistanceOnEndGateNormal), 0f, 1f);
        }
        
        /// <summary>
        /// Lerps gate widths: 4 and 8 at 0.25 give 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetWidth(float startGateWidth, float endGateWidth, float longitudinalRegistration)
        {
            return math.lerp(startGateWidth, endGateWidth, longitudinalRegistration);
        }
        
        /// <summary>
        /// Position of a registration along the main line as a normalized distance, found from the
        /// stored normalized distances of the link's two gates.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetNormalizedDistance(RacingLineRegistrationData racingLineRegistrationData, RacingLine racingLine)
        {
            GateLinkGatesIds gateLinkGatesIds = racingLine.GetGateLinkGatesIds(racingLineRegistrationData.linkId);
            int fromIndex = racingLine.GetGateIndex(gateLinkGatesIds.fromGateId);
            int toIndex = racingLine.GetGateIndex(gateLinkGatesIds.toGateId);

            // Gate-indexed main-line distances; the end gate's value may be lower than the start
            // gate's when the link crosses the seam.
            float fromNormalizedDistance = racingLine.GetNormalizedDistanceFromGateIndex(fromIndex);
            float toNormalizedDistance = racingLine.GetNormalizedDistanceFromGateIndex(toIndex);
         
            return GetNormalizedDistance(fromNormalizedDistance, toNormalizedDistance, racingLineRegistrationData.longitudinalRegistration);
        }
        
        /// <summary>
        /// Interpolates between two normalized distances, going forward across the 1-to-0 seam when
        /// the end value is not greater than the start value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetNormalizedDistance(float fromNormalizedDistance, float toNormalizedDistance, float longitudinalRegistration)
        {
            float normalizedDistance;
            
            // Normal case: the end lies ahead without crossing the seam.
            if (fromNormalizedDistance < toNormalizedDistance)
            {
                normalizedDistance = math.lerp(fromNormalizedDistance, toNormalizedDistance, longitudinalRegistration);
            }
            else
            {
                // wrap around (-1) to interpolate from fromNormalizedDistance's negative counter part side
                normalizedDistance = math.lerp(fromNormalizedDistance - 1, toNormalizedDistance, longitudinalRegistration);

                // Results that are still before the seam are shifted back into range. From 0.9 to
                // 0.1 at 0.25 gives lerp(-0.1, 0.1, 0.25) = -0.05, then 0.95; at 0.5 it gives 0
                // and stays 0.
                if (normalizedDistance < 0)
                {
                    normalizedDistance += 1;
                }
            }

            return normalizedDistance;
        }
        
        /// <summary>
        /// Converts a distance in world units into a fraction of the main route length, optionally
        /// wrapped into 0..1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeNormalizedDistanceFromOffset(RacingLine racingLine, float distanceOffset, bool clamp = true)
        {
            // Example: 250 on a route length of 1000 gives 0.25; 1250 gives 1.25, which wraps to
            // 0.25 when clamp is true.
            float normalizedDistanceFromOffset = distanceOffset / racingLine.GetMainRouteLength();
            if (clamp)
            {
                normalizedDistanceFromOffset = ClampNormalizedDistance(normalizedDistanceFromOffset); 
            }
            
            return normalizedDistanceFromOffset;
        }
        
        /// <summary>
        /// Adds an offset and wraps, so 0.9 plus 0.2 gives about 0.1 and 0.1 minus 0.3 gives about
        /// 0.8.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float AddNormalizedDistance(float normalizedDistance, float offset)
        {
            return ClampNormalizedDistance(normalizedDistance + offset);
        }
        
        /// <summary>
        /// Wraps any value into 0..1 by adding or removing whole laps. An input of exactly 1 is
        /// returned unchanged as 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ClampNormalizedDistance(float unclampedNormalizedDistance)
        {
            // Values this far out are not wrapped; they collapse to 0.
            if (unclampedNormalizedDistance >= MAX_VALID_UNCLAMPED_NORMALIZED_DISTANCE || unclampedNormalizedDistance <= -MAX_VALID_UNCLAMPED_NORMALIZED_DISTANCE)
            {
                return 0;
            }
            
            if (unclampedNormalizedDistance < 0)
            {
                // Adding the ceiling of the magnitude lifts a negative value into range: -0.25
                // becomes 0.75, -1.25 becomes 0.75, and -1 becomes 0.
                unclampedNormalizedDistance += math.ceil(-unclampedNormalizedDistance); 
            }
            else if(unclampedNormalizedDistance > 1)
            {
                // Removing the integer part: 2.5 becomes 0.5 and 2.0 becomes 0.
                unclampedNormalizedDistance -= math.floor(unclampedNormalizedDistance);
            }

            return unclampedNormalizedDistance;
        }
        
        /// <summary>
        /// Registration overload of the per-route normalized distance.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetNormalizedRouteDistance(RacingLineRegistrationData racingLineRegistrationData, RacingLine racingLine)
        {
            return GetNormalizedRouteDistance(racingLineRegistrationData.linkId, racingLineRegistrationData.longitudinalRegistration, racingLine);
        }
        
        /// <summary>
        /// Like GetNormalizedDistance, but reads gate distances normalized over the link's own
        /// route instead of over the main route.
        /// </summary>
        public static float GetNormalizedRouteDistance(RacingLineGateLinkId linkId, float longitudinalRegistration, RacingLine racingLine)
        {
            GateLinkGatesIds gateLinkGatesIds = racingLine.GetGateLinkGatesIds(linkId);
            int fromIndex = racingLine.GetGateIndex(gateLinkGatesIds.fromGateId);
            int toIndex = racingLine.GetGateIndex(gateLinkGatesIds.toGateId);
            // The route id taken from the link selects which route's table of per-gate distances
            // is read.
            racingLine.TryGetRouteIdFromLink(linkId, out RacingLineRouteId routeId);
            int routeIndex = racingLine.GetRouteIndex(routeId);
            
            // Per-route gate distances, looked up by route index and gate index.
            float fromNormalizedDistance = racingLine.GetNormalizedRouteDistanceFromGateIndex(routeIndex, fromIndex);
            float toNormalizedDistance = racingLine.GetNormalizedRouteDistanceFromGateIndex(routeIndex, toIndex);
         
            return GetNormalizedDistance(fromNormalizedDistance, toNormalizedDistance, longitudinalRegistration);
        }
        
        /// <summary>
        /// Convenience overload that fetches the zones array from the racing line.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsGateInZone(RacingLine racingLine, RacingLineGateId gateId, out RacingLineZoneId zoneId)
        {
            ref BlobArray<RacingLineZone> zonesArray = ref racingLine.GetZonesArray();
            return IsGateInZone(racingLine, ref zonesArray, gateId, out zoneId);
        }
        
        /// <summary>
        /// Returns the first zone, in array order, whose start and end gate ids enclose gateId
        /// inclusively; ids are compared with their ordering operators, so this relies on gate ids
        /// increasing along the zone.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsGateInZone(RacingLine racingLine, ref BlobArray<RacingLineZone> zonesArray, RacingLineGateId gateId, out RacingLineZoneId curveId)
        {
            int count = zonesArray.Length;
            
            for (int i = 0; i < count; i++)
            {
                // Inclusive on both ends: a zone from gate 5 to gate 9 contains gates 5 and 9.
                if (zonesArray[i].zoneStartGateId <= gateId && zonesArray[i].zoneEndGateId >= gateId)
                {
                    curveId = racingLine.GetCurveId(i);
                    return true;
                }
            }
            
            curveId = RacingLineZoneId.NULL;
            return false;
        }
        
        /// <summary>
        /// Convenience overload that fetches the zones and gate links arrays from the racing line.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GetClosestCurveOnSameRoute(RacingLine racingLine, 
            in RacingLineRegistrationData startRegistration, 
            in RacingLineRegistrationData endRegistration, 
            out RacingLineZoneId racingLineCurveId,
            out bool isBestCurveStartInPath,
            out bool isBestCurveEndInPath)
        {
            ref BlobArray<RacingLineZone> zonesArray = ref racingLine.GetZonesArray();
            
            return GetClosestCurveOnSameRoute(racingLine, in startRegistration, in endRegistration, ref zonesArray, ref racingLine.GetGateLinksArray(), out racingLineCurveId, out isBestCurveStartInPath, out isBestCurveEndInPath);
        }

        /// <summary>
        /// Picks the zone that overlaps the path between two registrations on the start
        /// registration's route and reports whether that zone's start and end lie on the path.
        /// Without a wrap, the zone starting at the lowest link id wins; with a wrap on a looping
        /// route, the zone starting nearest after the start link wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool GetClosestCurveOnSameRoute(RacingLine racingLine, 
            in RacingLineRegistrationData startRegistration, 
            in RacingLineRegistrationData endRegistration,
            ref BlobArray<RacingLineZone> zonesArray, 
            ref BlobArray<RacingLineGateLink> links, 
            out RacingLineZoneId racingLineCurveId,
            out bool isBestCurveStartInPath,
            out bool isBestCurveEndInPath
        )
        {
            // Flags default to false so they are defined even when no zone is found.
            isBestCurveStartInPath = false;
            isBestCurveEndInPath = false;
            if (racingLine.TryGetRouteIdFromLink(startRegistration.linkId, out RacingLineRouteId routeId))
            {
                int curveIndex = -1;
                RacingLineGateLinkId startGateLinkId = startRegistration.linkId;
                RacingLineGateLinkId endGateLinkId = endRegistration.linkId;
                // An end link before the start link means the path crosses the route's seam.
                bool looping = endGateLinkId < startGateLinkId;
                RacingLineGateLinkId smallestValidGateLinkId = RacingLineGateLinkId.NULL;
                RacingLineRoute route = racingLine.GetRoute(routeId);
                bool isRouteLooping = racingLine.IsRouteLooping(routeId);
                
                // Plain path: zone link ids are compared directly against the open start and
                // closed end of the path.
                if (!looping)
                {
                    for (int i = 0; i < zonesArray.Length; ++i)
                    {
                        if (TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneStartGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneStartLinkId) && TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneEndGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneEndLinkId))
                        {
                            // Zones whose start and end gates are not both found on this route are
                            // skipped. startIn and endIn use the range (start, end], so a zone
                            // boundary exactly at the start link does not count.
                            bool startIn = zoneStartLinkId > startGateLinkId && zoneStartLinkId <= endGateLinkId;
                            bool endIn = zoneEndLinkId > startGateLinkId && zoneEndLinkId <= endGateLinkId;
                            // Also accepts a zone that strictly surrounds the whole path, even
                            // though neither of its ends is inside.
                            bool middleIn = zoneStartLinkId < startGateLinkId && zoneEndLinkId > endGateLinkId;
                            if (startIn || endIn || middleIn)
                            {
                                // The lowest zone start link wins, and the flags are taken from
                                // that zone.
                                if (smallestValidGateLinkId == RacingLineGateLinkId.NULL || zoneStartLinkId < smallestValidGateLinkId)
                                {
                                    smallestValidGateLinkId = zoneStartLinkId;
                                    curveIndex = i;
                                    isBestCurveStartInPath = startIn;
                                    isBestCurveEndInPath = endIn;
                                }
                            }
                        }
                    }    
                }
                else if(isRouteLooping)
                {
                    // Wrapped path on a looping route: the candidate closest ahead of the start
                    // link is tracked by delta instead of by raw id.
                    int smallestDelta = int.MaxValue;
                    for (int i = 0; i < zonesArray.Length; ++i)
                    {
                        if (TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneStartGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneStartLinkId) && TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneEndGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneEndLinkId))
                        {
                            // The path is the union of start link to route end and route start to
                            // end link; here the zone start check includes the start link itself.
                            bool startIn = (zoneStartLinkId >= startGateLinkId && zoneStartLinkId <= route.toGateLinkId) || (zoneStartLinkId >= route.fromGateLinkId && zoneStartLinkId <= endGateLinkId);
                            bool endIn = (zoneEndLinkId > startGateLinkId && zoneEndLinkId <= route.toGateLinkId) || (zoneEndLinkId >= route.fromGateLinkId && zoneEndLinkId <= endGateLinkId);
                            
                            if (startIn || endIn)
                            {
                                // Distance from the start link to the zone start, counted around
                                // the seam when the zone start lies before the start link, using
                                // GetRawLinkOffset for each segment.
                                int delta = zoneStartLinkId >= startGateLinkId ? RacingLineGateLinkId.GetRawLinkOffset(zoneStartLinkId, startGateLinkId) : RacingLineGateLinkId.GetRawLinkOffset(route.toGateLinkId, startGateLinkId) + RacingLineGateLinkId.GetRawLinkOffset(zoneStartLinkId, route.fromGateLinkId);

                                // The smallest delta wins; on a tie the earlier zone in the array
                                // is kept.
                                if (smallestValidGateLinkId == RacingLineGateLinkId.NULL || delta < smallestDelta)
                                {
                                    smallestValidGateLinkId = zoneStartLinkId;
                                    smallestDelta = delta;
                                    curveIndex = i;
                                    isBestCurveStartInPath = startIn;
                                    isBestCurveEndInPath = endIn;
                                }
                            }
                        }
                    }    
                }

                // curveIndex stays -1 when the route is unresolved, when no zone qualifies, or
                // when a wrapped path lies on a non-looping route.
                if (curveIndex > -1)
                {
                    racingLineCurveId = racingLine.GetCurveId(curveIndex);
                    return true;
                }
            }
            
            racingLineCurveId = RacingLineZoneId.NULL;
            return false;
        }

        /// <summary>
        /// Finds the next zone at or after the start registration's link on its route, choosing the
        /// lowest zone start link id; on a looping route, when nothing lies ahead, it wraps and
        /// picks the lowest zone start before the registration.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetNextCurveOnSameRoute(RacingLine racingLine, 
            RacingLineRegistrationData startRegistrationData,
            ref BlobArray<RacingLineZone> zonesArray, ref BlobArray<RacingLineGateLink> links, 
            out RacingLineZoneId nextRacingLineCurveId)
        {
            if (racingLine.TryGetRouteIdFromLink(startRegistrationData.linkId, out RacingLineRouteId routeId))
            {
                // #ATTENTION very straightforward way to compute next curve after start position and assumes curve are sorted by starting gate on route
                // could use refinement depending on use cases
                RacingLineRoute route = racingLine.GetRoute(routeId);
                bool isRouteLooping = racingLine.IsRouteLooping(routeId);
                int curveIndex = -1;
                RacingLineGateLinkId smallestValidGateLinkId = RacingLineGateLinkId.NULL;
                // First pass covers from the registration's link to the end of the route.
                for (int i = 0; i < zonesArray.Length; ++i)
                {
                    // A zone qualifies when both of its gates lie on the route and its start link
                    // is in [registration link, route end]; a zone starting on the registration's
                    // own link counts.
                    if (TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneStartGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneStartLinkId) && TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneEndGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneEndLinkId) && zoneStartLinkId >= startRegistrationData.linkId && zoneStartLinkId <= route.toGateLinkId)
                    {
                        if (smallestValidGateLinkId == RacingLineGateLinkId.NULL || zoneStartLinkId < smallestValidGateLinkId)
                        {
                            smallestValidGateLinkId = zoneStartLinkId;
                            curveIndex = i;
                        }
                    }
                }
                
                // The wrap pass runs only when the forward pass found nothing and the route loops.
                if (curveIndex < 0 && isRouteLooping)
                {
                    for (int i = 0; i < zonesArray.Length; ++i)
                    {
                        // Here only the zone's start gate must be on the route, and its start link
                        // must lie before the registration's link.
                        if (TryGetLinkFromGateIdOnSameRoute(zonesArray[i].zoneStartGateId, racingLine, ref links, route.fromGateLinkId, route.toGateLinkId, out RacingLineGateLinkId zoneStartLinkId) && zoneStartLinkId >= route.fromGateLinkId && zoneStartLinkId < startRegistrationData.linkId)
                        {
                            if (smallestValidGateLinkId == RacingLineGateLinkId.NULL || zoneStartLinkId < smallestValidGateLinkId)
                            {
                                smallestValidGateLinkId = zoneStartLinkId;
                                curveIndex = i;
                            }
                        }
                    }
                }

                // A found index is turned into a curve id through the racing line.
                if (curveIndex > -1)
                {
                    nextRacingLineCurveId = racingLine.GetCurveId(curveIndex);                    
                    return true;
                }
            }

            nextRacingLineCurveId = RacingLineZoneId.NULL;

            // route is not closed and curve is the last one, finished or invalid
            return false;
        }
        
        /// <summary>
        /// Convenience overload that fetches the zones and data point arrays from the racing line.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetCurveFirstBrakingPoint(RacingLine racingLine, RacingLineZoneId racingLineCurveId, out RacingLineDataPointId dataPointId)
        {
            ref BlobArray<RacingLineZone> zonesArray = ref racingLine.GetZonesArray();
            ref BlobArray<RacingLineDataPoint> dataPoints = ref racingLine.GetDataPointsArray();
            return TryGetCurveFirstBrakingPoint(racingLine, ref dataPoints, ref zonesArray, racingLineCurveId,
                out dataPointId);
        }

        /// <summary>
        /// Returns the lowest-indexed data point whose link lies within the curve, so "first" means
        /// first in data point array order.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetCurveFirstBrakingPoint(RacingLine racingLine, ref BlobArray<RacingLineDataPoint> dataPointsArray,
            ref BlobArray<RacingLineZone> zonesArray, RacingLineZoneId racingLineCurveId, out RacingLineDataPointId dataPointId)
        {
            // The curve id is turned into an index into the zones array.
            RacingLineZone curve = zonesArray[racingLine.GetCurveIndex(racingLineCurveId)];
            for (int i = 0; i < dataPointsArray.Length; ++i)
            {
                if (IsDataPointInCurve(racingLine, dataPointsArray[i], curve))
                {
                    dataPointId = racingLine.GetDataPointId(i);
                    return true;
                }
            }

            dataPointId = RacingLineDataPointId.NULL;
            return false;
        }
        
        /// <summary>
        /// Reverse lookup: the first zone in array order that contains the data point's link. It
        /// gives back an index, not a zone id.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryGetCurveFromBrakingPoint(RacingLine racingLine, RacingLineDataPoint racingLineDataPoint,
            ref BlobArray<RacingLineZone> zonesArray, out int racingLineCurveIndex)
        {
            for (int i = 0; i < zonesArray.Length; ++i)
            {
                RacingLineZone curve = zonesArray[i];
                if (IsDataPointInCurve(racingLine, racingLineDataPoint, curve))
                {
                    racingLineCurveIndex = i;
                    return true;
                }
            }

            // -1 marks that no zone contains the data point.
            racingLineCurveIndex = -1;
            return false;
        }
        
        /// <summary>
        /// Tests whether a data point's link lies within a zone's link span, inclusive at both
        /// ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDataPointInCurve(RacingLine racingLine, RacingLineDataPoint racingLineDataPoint, RacingLineZone zone)
        {
            RacingLineGateLinkId dataPointLinkId = racingLineDataPoint.gateLinkId;
            // Zone gates are resolved with GetFirstLinkFromGateId over the whole link array, not
            // limited to one route, so a gate shared by several links resolves to the
            // lowest-indexed one.
            RacingLineGateLinkId startCurveLinkId = GetFirstLinkFromGateId(zone.zoneStartGateId, racingLine);
            RacingLineGateLinkId endCurveLinkId = GetFirstLinkFromGateId(zone.zoneEndGateId, racingLine);
            // A start link after the end link means the zone crosses the route's seam.
            bool looping = startCurveLinkId > endCurveLinkId;
            bool isDataPointInCurve = false;
            
            // straightforward way to check curve assuming they are defined sequentially on route
            if (!looping)
            {
                // Plain zone: inclusive range, so links 12 to 15 contain 12, 14 and 15.
                isDataPointInCurve = startCurveLinkId <= dataPointLinkId && endCurveLinkId >= dataPointLinkId;
            }
            else if (racingLine.TryGetRouteIdFromLink(dataPointLinkId, out RacingLineRouteId routeId))
            {
                // A wrapped zone counts only on a looping route; on any other route the result
                // stays false.
                if (racingLine.IsRouteLooping(routeId))
                {
                    RacingLineRoute route = racingLine.GetRoute(routeId);
                    // The wrapped span is the union of zone start to route end and route start to
                    // zone end.
                    isDataPointInCurve = (startCurveLinkId <= dataPointLinkId && route.toGateLinkId >= dataPointLinkId) || (route.fromGateLinkId <= dataPointLinkId && endCurveLinkId >= dataPointLinkId);
                }
            }
            
            return isDataPointInCurve;
        }

        
        /// <summary>
        /// Lap length between the start and end checkpoints, measured forward on the main route, or
        /// the full main route length when that cannot be computed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeRacingLineLapLength(RacingLine racingLine, bool removeDistanceOutOfCheckpointsRange = true, bool forceComputeBetweenCheckpoints = false)
        {
            // The full length is the fallback and is also added when the end checkpoint comes
            // before the start one.
            float rawLength = racingLine.GetMainRouteLength();
            
            RacingLineRegistrationData endCheckpointRegistrationData = racingLine.GetEndCheckpointRegistrationData();
            // Without an end checkpoint, the lap is the whole main route.
            if (endCheckpointRegistrationData == RacingLineRegistrationData.NULL)
            {
                return rawLength;
            }
            
            RacingLineRegistrationData mainRouteStartRegistration = racingLine.GetMainRouteStartRegistration();
            RacingLineRegistrationData startCheckpointRegistrationData = racingLine.GetStartCheckpointRegistrationData();
            // Both checkpoints are measured forward from the main route's start registration; if
            // either distance fails, the full length is returned.
            if (!RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(mainRouteStartRegistration, startCheckpointRegistrationData, racingLine, out float startOffset) || 
                !RacingLineDistancesRequests.TryComputeRacingLineForwardDistanceOnMainRoute(mainRouteStartRegistration, endCheckpointRegistrationData, racingLine, out float endOffset))
            {
                return rawLength;
            }
            
            // Forward distance from the start checkpoint to the end checkpoint along the main
            // route.
            float checkpointPathDistance = endOffset - startOffset;
            // An end checkpoint before the start one means the lap crosses the route start: length
            // 1000, start 800 and end 200 give -600 + 1000 = 400.
            if (checkpointPathDistance < 0)
            {
                checkpointPathDistance += rawLength;
            }

            return checkpointPathDistance;
        }
    }    
}
