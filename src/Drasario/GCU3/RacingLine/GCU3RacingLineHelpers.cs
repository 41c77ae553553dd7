/*
 * Static helpers that place AI and traffic cars on a DOTS racing line and decide when they move
 * between the main route and side routes. Route membership uses link-id ranges, or the gate span
 * of each non-main route. Lane helpers turn a lane index and lane count into a lateral offset
 * within the interpolated racing limits, then into a world position on the quadratic Bezier
 * between a link's two gates. IsInRouteTransition compares the node flags of two path nodes.
 * GetClosestRouteFromLinkId combines the exit-route search, waypoint lane-count bits and
 * IsRouteEligible to choose between an exit route and the main route.
 */
using System.Collections.Generic;
using Drasario.RacingLine.DOTS;
using Unity.Mathematics;
using Drasario.GCU3.Traffic;
using Drasario.Ai.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.RacingLine
{
    using RacingLine = Drasario.RacingLine;
    public static class GCU3RacingLineHelpers
    {
        /// <summary>
        /// Lane-count bits of a gate waypoint flag byte, with bits 1 to 5 standing for one to five
        /// lanes; bit 0 is not read here. A flag of 8 (bit 3) means three lanes.
        /// </summary>
        private const int GATE_ONE_LANE_MASK = 1 << 1;
        private const int GATE_TWO_LANES_MASK = 1 << 2;
        private const int GATE_THREE_LANES_MASK = 1 << 3;
        private const int GATE_FOUR_LANES_MASK = 1 << 4;
        private const int GATE_FIVE_LANES_MASK = 1 << 5;
        
        /// <summary>
        /// Pure id comparison on the inclusive range from the route's first to its last link id. It
        /// is true for any link id between those bounds, with no check on gates or positions.
        /// </summary>
        public static bool IsLinkOnRoute(RacingLine.DOTS.RacingLine racingLine,
            RacingLineRouteId  routeId,
            RacingLineGateLinkId linkId)
        {
            var route = racingLine.GetRoute(routeId);

            return linkId >= route.fromGateLinkId && linkId <= route.toGateLinkId;
        }
        
        /// <summary>
        /// Collects every non-main route whose gate span contains the current link's source gate,
        /// and returns true when at least one route was added. The span runs from the source gate
        /// of the route's first link to the target gate of its last link.
        /// </summary>
        public static bool IsLinkBetweenRoutes(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineGateLinkId currentLinkId,
            ref List<RacingLineRouteId> racingLineRoutes)
        {
            // The caller's list is reused: earlier contents are dropped even when no route
            // matches.
            racingLineRoutes.Clear();

            var currentLink = racingLine.GetGateLinkGatesIds(currentLinkId);
            var mainRouteId = racingLine.GetMainRouteId();
            var count       = racingLine.RoutesCount;
            var success     = false;
            
            for (var i = 0; i < count; i++)
            {
                var routeId = racingLine.GetRouteId(i);

                if (routeId == mainRouteId)
                    continue;

                var route = racingLine.GetRoute(routeId);

                // Find the interval between the route and the link current source gate
                var routeFromLinkId = racingLine.GetGateLinkGatesIds(route.fromGateLinkId);;
                var routeToLinkId = racingLine.GetGateLinkGatesIds(route.toGateLinkId);;

                // We can't compare it to routeTo ! Why ? Because we compare the linkId.fromGateId. We can't use the TO of the route because it's not on the route !
                // That's why we only compare the FROM of the currentLink.
                // Since the routes are created by increasing gateIds and that routes are smaller than a single Link, we are sure that it can't be the last GateIndex
                // Otherwise, we could test the toGateId of the currentLink compared to the routeFromLinkId and the RouteToLinkId.
                if (routeFromLinkId.fromGateId <= currentLink.fromGateId &&
                    routeToLinkId.toGateId >= currentLink.fromGateId)
                {
                    // A route spanning gates 10 to 14 is added for a link whose source gate is 10,
                    // 12 or 14, and not for 9 or 15.
                    racingLineRoutes.Add(routeId);
                    success = true;
                }
            }

            return success;
        }
        
        /// <summary>
        /// Same gate-span test as the list overload, but it stops at the first matching route in
        /// route index order. With no match, the out value is RacingLineRouteId.NULL and the result
        /// is false.
        /// </summary>
        public static bool IsLinkBetweenRoutes(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineGateLinkId currentLinkId,
            out RacingLineRouteId currentRoute)
        {
            var currentLink = racingLine.GetGateLinkGatesIds(currentLinkId);
            var mainRouteId = racingLine.GetMainRouteId();
            var count = racingLine.RoutesCount;

            for (var i = 0; i < count; i++)
            {
                var routeId = racingLine.GetRouteId(i);

                if (routeId == mainRouteId)
                    continue;

                var route = racingLine.GetRoute(routeId);

                // Find the interval between the route and the link current source gate
                var routeFromLinkId = racingLine.GetGateLinkGatesIds(route.fromGateLinkId);;
                var routeToLinkId = racingLine.GetGateLinkGatesIds(route.toGateLinkId);;
                
                // We can't compare it to routeTo ! Why ? Because we compare the linkId.fromGateId. We can't use the TO of the route because it's not on the route !
                // That's why we only compare the FROM of the currentLink.
                // Since the routes are created by increasing gateIds and that routes are smaller than a single Link, we are sure that it can't be the last GateIndex
                // Otherwise, we could test the toGateId of the currentLink compared to the routeFromLinkId and the RouteToLinkId.
                if (routeFromLinkId.fromGateId <= currentLink.fromGateId && routeToLinkId.toGateId >= currentLink.fromGateId)
                {
                    currentRoute = routeId;
                    return true;
                }
            }

            currentRoute = RacingLineRouteId.NULL;
            return false;
        }

        /// <summary>
        /// Computes the lateral offset of the given lane at the registration's link and position,
        /// then delegates to the overload below with a forward distance of 1.
        /// </summary>
        public static float3 GetRacingLineLaneCenterPosition(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineRegistrationData racingLineRegistrationData,
            int laneIndex,
            int laneCount)
        {
            var linkIndex = racingLine.GetGateLinkIndex(racingLineRegistrationData.linkId);
            var gateIds = racingLine.GetGateLinkGatesIdsFromIndex(linkIndex);
            var registration = racingLineRegistrationData.longitudinalRegistration;
            
            return GetRacingLineLaneCenterPosition(in racingLine, in racingLineRegistrationData, 1.0f, GetLateralDeviationFromLane(in racingLine,
                in gateIds.fromGateId, in gateIds.toGateId, registration, laneIndex, laneCount));
        }

        /// <summary>
        /// The world position is the Bezier point between the link's two gates at the registration
        /// value, plus two offsets. forwardDistance runs along the direction blended from the two
        /// gate normals, and lateralDeviation along the blended right direction. With both at 0,
        /// the result is the Bezier point itself.
        /// </summary>
        public static float3 GetRacingLineLaneCenterPosition(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineRegistrationData racingLineRegistrationData,
            float forwardDistance,
            float lateralDeviation)
        {
            var linkIndex = racingLine.GetGateLinkIndex(racingLineRegistrationData.linkId);
            var gateIds = racingLine.GetGateLinkGatesIdsFromIndex(linkIndex);
            var registration = racingLineRegistrationData.longitudinalRegistration;

            var fromGatePosition = racingLine.GetGatePosition(gateIds.fromGateId);
            var fromGateNormal = racingLine.GetGateNormal(gateIds.fromGateId);
            var fromRightGateDir = racingLine.GetGateRightDirection(gateIds.fromGateId);
            
            var toGatePosition = racingLine.GetGatePosition(gateIds.toGateId);
            var toGateNormal = racingLine.GetGateNormal(gateIds.toGateId);
            var toRightGateDir = racingLine.GetGateRightDirection(gateIds.toGateId);

            var incomingDir = RacingLineHelpers.GetNormal(fromGateNormal, toGateNormal, registration);
            var incomingRightDir = RacingLineHelpers.GetRightDirection(fromRightGateDir, toRightGateDir, registration);

            var racingLinePosition = incomingDir * forwardDistance + incomingRightDir * lateralDeviation;

            return RacingLineHelpers.GetSimpleQuadraticBezierPosition(fromGatePosition, fromGateNormal, toGatePosition, toGateNormal, registration) + racingLinePosition;
        }
        
        /// <summary>
        /// Splits the racing limits, interpolated between the two gates' waypoints at the
        /// registration value, into laneCount equal lanes. It returns the centre offset of
        /// laneIndex, measured from the x limit. Limits (-6, 6) and 3 lanes give a width of 12 and
        /// a lane width of 4, so lanes 0, 1 and 2 get offsets -4, 0 and 4.
        /// </summary>
        public static float GetLateralDeviationFromLane(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineGateId fromGateId,
            in RacingLineGateId toGateId,
            float longitudinalRegistration,
            int laneIndex,
            int laneCount)
        {
            var fromWaypoints = racingLine.GetWaypoint(fromGateId); 
            var toWaypoints = racingLine.GetWaypoint(toGateId); 
            
            var racingLimits = RacingLineHelpers.GetLerpedWaypointLimits(fromWaypoints.RacingLimits, toWaypoints.RacingLimits, longitudinalRegistration);
            
            // abs(x) + y equals the span y - x while x is zero or negative.
            var totalRoadWidth = math.abs(racingLimits.x) + racingLimits.y;

            // In float division, a laneCount of 0 gives an infinite or NaN width rather than an
            // exception. A laneIndex outside 0 to laneCount-1 gives an offset beyond the limits.
            var laneWidth = totalRoadWidth / laneCount;
            var laneHalfWidth = laneWidth * 0.5f;
            
            return racingLimits.x + laneHalfWidth + laneIndex * laneWidth;
        }
        
        /// <summary>
        /// Returns the width of the racing at the registration provided
        /// </summary>
        public static float GetRacingLimitsWidth(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineRegistrationData racingLineRegistrationData)
        {
            var linkIndex = racingLine.GetGateLinkIndex(racingLineRegistrationData.linkId);
            var gateIds = racingLine.GetGateLinkGatesIdsFromIndex(linkIndex);
            var registration = racingLineRegistrationData.longitudinalRegistration;

            var fromWaypoints = racingLine.GetWaypoint(gateIds.fromGateId); 
            var toWaypoints = racingLine.GetWaypoint(gateIds.toGateId); 
            
            // Same width formula as GetLateralDeviationFromLane, applied to the link resolved from
            // the registration.
            var racingLimits = RacingLineHelpers.GetLerpedWaypointLimits(fromWaypoints.RacingLimits, toWaypoints.RacingLimits, registration);
            return math.abs(racingLimits.x) + racingLimits.y;
        }

        public static float GetTransitionLateralDeviation(float3 originalPosition,
            float3 originalForward,
            float3 originalRight,
            float originalDeviation,
            float3 currentPosition,
            float3 currentForward,
            float3 currentRight)
        {
            // The original position is moved sideways by originalDeviation along originalRight.
            // The vector from currentPosition to that point is then projected onto currentRight,
            // giving the deviation that reaches the same spot from the current frame. If that
            // point lies 2 m along currentRight, the result is 2; the forward vectors do not enter
            // the formula.
            return math.dot((originalPosition + originalRight * originalDeviation) - currentPosition, currentRight);
        }

        /// <summary>
        /// Determine if an AI is in a route transition.
        /// </summary>
        /// <param name="currentRegistration">AI's Registration</param>
        /// <param name="lastNode">Last node where the path was regenerated to.</param>
        /// <param name="pathNodes">Dynamic buffer containing every path nodes</param>
        /// <param name="transitionMainToExit"> NodeFlag[currentRegistration] != 0 && NodeFlag[Lastnode] == 0 </param>
        /// <param name="transitionEntranceToMain"> NodeFlag[currentRegistration] == 0 && NodeFlag[Lastnode] != 0 </param>
        /// <param name="transitionMainToMain"> NodeFlag[Lastnode] != 0 && NodeFlag[currentRegistration] != 0 && NodeFlag[Lastnode] != NodeFlag[currentRegistration] </param>
        public static bool IsInRouteTransition(in IndexedPathRegistrationData currentRegistration, in PathNode lastNode, in DynamicBuffer<PathNode> pathNodes,
            out bool transitionMainToExit,
            out bool transitionEntranceToMain,
            out bool transitionMainToMain)
        {
            // Both nodes are looked up by id in the buffer; -1 means the id is absent.
            var indexPathNodeCurrent = PathHelpers.GetPathNodeIndex(currentRegistration.pathRegistrationData.pathNodeId, pathNodes);
            var indexPathNodeLast = PathHelpers.GetPathNodeIndex(lastNode.id, pathNodes);

            // If either node is missing, all three outputs are cleared and no transition is
            // reported.
            if (indexPathNodeCurrent == -1 || indexPathNodeLast == -1)
            {
                transitionMainToExit = false;
                transitionEntranceToMain = false;
                transitionMainToMain = false;
                
                return false;
            }
            
            // Both not NULL
            var currentNode = pathNodes[indexPathNodeCurrent];
            var lastNodeFromPath = pathNodes[indexPathNodeLast];
            
            // Zero flags mark a node off the main route and any non-zero value marks a node on it;
            // two differing non-zero values count as a main-to-main change.
            var isCurrentNodeNotPartOfMain = currentNode.nodeFlags == 0;
            var isLastNodeNotPartOfMain = lastNodeFromPath.nodeFlags == 0;
            var isCurrentNodePartOfMain = currentNode.nodeFlags != 0;
            var isLastNodePartOfMain = lastNodeFromPath.nodeFlags != 0;
            
            // The three cases exclude each other, so at most one output is true. Last 0 and
            // current 4 give MainToExit, last 4 and current 0 give EntranceToMain, last 2 and
            // current 4 give MainToMain, and equal flags give none.
            transitionMainToExit = isCurrentNodePartOfMain & isLastNodeNotPartOfMain;
            transitionEntranceToMain = isCurrentNodeNotPartOfMain & isLastNodePartOfMain;
            transitionMainToMain = isCurrentNodePartOfMain & isLastNodePartOfMain & currentNode.nodeFlags != lastNodeFromPath.nodeFlags;

            return transitionMainToExit | transitionEntranceToMain | transitionMainToMain;
        }

        /// <summary>
        /// When the AI already follows a non-main route, the main route is returned. Otherwise exit
        /// routes are scanned in route index order, and the first whose start lies ahead of the AI
        /// on the main route, within maxRouteDistanceFromAi, is kept. That route is returned only
        /// if IsRouteEligible accepts the AI's lane; otherwise the main route is.
        /// </summary>
        public static RacingLineRouteId GetClosestRouteFromLinkId(in RacingLine.DOTS.RacingLine racingLine,
            in RacingLineRouteId currentRouteId,
            in AiLaneComponentData laneComponentData,
            in AiRacingLineRegistration registration,
            in float maxRouteDistanceFromAi)
        {
            var mainRouteId = racingLine.GetMainRouteId();

            // A NULL current route is handled like being on the main route.
            if (currentRouteId != RacingLineRouteId.NULL && currentRouteId != mainRouteId)
            {
                return mainRouteId;
            }
            
            var mainRouteLength = racingLine.GetMainRouteLength();
            var normalizedDistanceOnMainRouteFromAi = TrafficCarModuleHelpers.GetNormalizedDistanceOnMainFromLinkId(racingLine, registration.registration.linkId);

            var nearestRouteToMainFromLinkId = RacingLineRouteId.NULL;
            var routesCount = racingLine.RoutesCount;
            
            for (int i = 0; i < routesCount; i++)
            {
                var routeId = racingLine.GetRouteId(i);
                
                if(routeId == mainRouteId)
                    continue;
                
                if(!TrafficCarModuleHelpers.IsRouteExit(racingLine, routeId))
                    continue;
                
                var route = racingLine.GetRoute(routeId);
                var normalizedDistanceOnMainRouteFromTransition = TrafficCarModuleHelpers.GetNormalizedDistanceOnMainFromLinkId(racingLine, route.fromGateLinkId) - normalizedDistanceOnMainRouteFromAi;
                var normalizedDiff = normalizedDistanceOnMainRouteFromTransition; 

                // Only exits strictly ahead pass, and the negated comparison also drops NaN. There
                // is no wrap-around: an AI at 0.9 does not see an exit at 0.05, since the
                // difference is -0.85.
                if (!(normalizedDiff > 0.0f)) continue;
                
                // A normalized difference of 0.01 on a 2000 m main route is 20 m.
                var distanceBetweenTransitionAndAi = normalizedDiff * mainRouteLength;

                if (distanceBetweenTransitionAndAi > maxRouteDistanceFromAi) continue;
                
                nearestRouteToMainFromLinkId = routeId;
                // The first qualifying route in index order is taken, not the one with the
                // smallest distance.
                break;
            }

            if (nearestRouteToMainFromLinkId == RacingLineRouteId.NULL)
            {
                return mainRouteId;
            }
            
            var routeStart = racingLine.GetRoute(nearestRouteToMainFromLinkId);
            var routeStartIds = racingLine.GetGateLinkGatesIds(routeStart.fromGateLinkId);
            // Lane count at the exit's first gate, falling back to the AI's own lane count when
            // that waypoint has no lane bit.
            var startRouteLaneCount = GetLaneCountFromGateWaypoint(racingLine.GetWaypoint(routeStartIds.fromGateId).flags, laneComponentData.laneCount);
            var isRouteOnRight = TrafficCarModuleHelpers.IsRouteOnRight(racingLine, nearestRouteToMainFromLinkId);
            var maximumLaneExit = TrafficCarModuleHelpers.GetLaneCountFromRouteTag(racingLine, nearestRouteToMainFromLinkId);
                
            if (!IsRouteEligible(isRouteOnRight, startRouteLaneCount, maximumLaneExit, laneComponentData))
            {
                return racingLine.GetMainRouteId();
            }
            
            return nearestRouteToMainFromLinkId;
        }
        
        /// <summary>
        /// The lowest set lane bit wins when several are set. With no lane bit set, the caller's
        /// count is returned unchanged (one lane when the caller gives none).
        /// </summary>
        public static uint GetLaneCountFromGateWaypoint(this byte waypointFlag, uint currentLaneCount = 1)
        {
            // A flag of 20 has bits 2 and 4 set and returns 2.
            if ((waypointFlag & GATE_ONE_LANE_MASK) != 0)
            {
                return 1;
            }

            if ((waypointFlag & GATE_TWO_LANES_MASK) != 0)
            {
                return 2;
            }

            if ((waypointFlag & GATE_THREE_LANES_MASK) != 0)
            {
                return 3;
            }

            if ((waypointFlag & GATE_FOUR_LANES_MASK) != 0)
            {
                return 4;
            }

            if ((waypointFlag & GATE_FIVE_LANES_MASK) != 0)
            {
                return 5;
            }

            return currentLaneCount; // Return the current gate lane count if no lane masks found.
        }
        
        /// <summary>
        /// A right-side exit accepts only the last maximumLaneExit of the AI's lanes, and a
        /// left-side exit only the first maximumLaneExit. Both also need the lanes at the exit's
        /// start plus the exit lanes to equal the AI's lane count. With 4 lanes and 1 exit lane on
        /// the right, only lane index 3 is accepted, and only when the exit's start gate has 3
        /// lanes.
        /// </summary>
        private static bool IsRouteEligible(bool isRouteOnRight, uint startRouteLaneCount, int maximumLaneExit, in AiLaneComponentData laneComponentData)
        {
            var currentLaneCount = (int)laneComponentData.laneCount;
            var currentLaneIndex = laneComponentData.laneIndex;

            if (isRouteOnRight)
            {
                var finalLaneIndex = currentLaneCount - maximumLaneExit;
                return currentLaneIndex >= finalLaneIndex && startRouteLaneCount + maximumLaneExit == laneComponentData.laneCount;
            }
            
            return currentLaneIndex < maximumLaneExit && startRouteLaneCount + maximumLaneExit == laneComponentData.laneCount;
        }
    }
}
