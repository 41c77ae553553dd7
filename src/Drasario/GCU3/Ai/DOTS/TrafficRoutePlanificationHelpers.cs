/*
 * Plans lane changes for traffic AI as a car moves between the main route and its side routes on a
 * racing line. IsInRouteTransition compares the gate-waypoint flags of the current and target
 * waypoints to classify a transition. If the target route is an exit, it first looks ahead along
 * the line. UpdateLaneCount takes that result and the persistent TrafficAiRouteTransition state,
 * and starts a transition of each kind at most once. It then hands off to the secondary-route or
 * main-route updaters, which rewrite the lane index and lane count on AiLaneComponentData. The
 * transition state is cleared again only once IsInRouteTransition reports no transition.
 */
using System.Runtime.CompilerServices;
using Drasario.Ai.DOTS;
using Drasario.GCU3.RacingLine;
using Drasario.GCU3.Traffic;
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Drasario.GCU3.Ai.DOTS
{
    public static class TrafficRoutePlanificationHelpers
    {
        /// <summary>
        /// Classifies the step from currentWaypoint to targetWaypoint by their flags and returns
        /// true for one of three cases, setting exactly one out flag. It can also replace
        /// targetWaypoint and targetLinkId through the ref parameters.
        /// </summary>
        public static bool IsInRouteTransition(ref RacingLineGateWaypoints targetWaypoint,
            ref RacingLineGateLinkId targetLinkId,
            in Drasario.RacingLine.DOTS.RacingLine racingLine,
            in RacingLineRegistrationData targetRegistration,
            in RacingLineGateWaypoints currentWaypoint,
            in RacingLineRouteId targetRouteId,
            in DynamicBuffer<RacingLinePreferredRoute> preferedRoutes,
            out bool transitionMainToExit,
            out bool transitionEntranceToMain,
            out bool transitionMainToMain)
        {
            var nextLinkId = targetLinkId;
            // For an exit route, the waypoint used for the comparison is taken from a traversal of
            // 30 units along the line from the target registration, guided by the preferred
            // routes, rather than from the immediate target.
            if (TrafficCarModuleHelpers.IsRouteExit(racingLine, targetRouteId))
            {
                var input = new TraversalRequestInput(targetRegistration, 30f, preferedRoutes);
                var output = default(TraversalRequestOuput);
                var traversalSuccess = RacingLineTraversalRequests.TraverseRacingLine(racingLine, input, out output);
                // The replaced targetWaypoint stays in place even if the method later returns
                // false, so the caller sees the look-ahead waypoint either way.
                if (traversalSuccess && output.isSuccess)
                {
                    nextLinkId = output.racingLineRegistrationData.linkId;
                    var gateLinkIds = racingLine.GetGateLinkGatesIds(nextLinkId);
                    targetWaypoint = racingLine.GetWaypoint(gateLinkIds.toGateId);
                }
            }

            // A flags value of zero is what these checks treat as the main route. Any nonzero
            // value is treated as off the main route, and two different nonzero values count as
            // different lanes.
            var isCurrentWaypointOnMain = currentWaypoint.flags == 0;
            var isTargetWaypointOnMain = targetWaypoint.flags == 0;
            var isCurrentWaypointNotOnMain = currentWaypoint.flags != 0;
            var isTargetWaypointNotOnMain = targetWaypoint.flags != 0;

            // All three outs start false, so a false return leaves every transition flag cleared.
            transitionMainToExit = false;
            transitionEntranceToMain = false;
            transitionMainToMain = false;

            // On m'ne sur une sortie
            if (isCurrentWaypointNotOnMain && isTargetWaypointOnMain)
            {
                // Only this case writes targetLinkId back, publishing the link found by the
                // look-ahead (or the unchanged input when no traversal happened).
                targetLinkId = nextLinkId;
                transitionMainToExit = true;
                return true;
            }

            // On va sur l'autoroute
            if (isCurrentWaypointOnMain && isTargetWaypointNotOnMain)
            {
                transitionEntranceToMain = true;
                return true;
            }

            // changement de voies sur l'autoroute
            if (isCurrentWaypointNotOnMain && isTargetWaypointNotOnMain &&
                currentWaypoint.flags != targetWaypoint.flags &&
                targetRouteId == racingLine.GetMainRouteId())
            {
                // Both waypoints are off-main with differing flags, and the change counts only
                // when the target route is the main route.
                transitionMainToMain = true;
                return true;
            }


            return false;
        }

        /// <summary>
        /// Starts a lane transition only on the first frame that isInRouteTransition is true while
        /// routeTransition.isInTransition is still false. On other frames it only syncs
        /// isInTransition and keeps the stored registration data current.
        /// </summary>
        public static void UpdateLaneCount(ref AiLaneComponentData aiLaneComponentData,
            ref TrafficAiRouteTransition routeTransition,
            in RacingLineRouteStatus routeStatus,
            in Drasario.RacingLine.DOTS.RacingLine racingLine,
            in RacingLineGateLinkId currentLinkId,
            in RacingLineRegistrationData targetRegistrationData,
            in RacingLineRouteId targetRouteId,
            byte targetWaypointsFlag,
            bool isInRouteTransition,
            bool transitionMainToExit,
            bool transitionEntranceToMain,
            bool transitionMainToMain)
        {
            if (isInRouteTransition && !routeTransition.isInTransition)
            {
                // The branches form an else-if chain: a requested main-to-exit transition blocks
                // the other two even when its inner route checks fail, and then nothing is
                // changed.
                if (transitionMainToExit && !routeTransition.transitionMainToExit)
                {
                    if (targetRouteId != racingLine.GetMainRouteId() && targetRouteId != RacingLineRouteId.NULL)
                    {
                        RacingLineRouteId linkId = default;
                        // The lane change is committed only if the target registration's link
                        // really belongs to targetRouteId, so the lane layout matches the route
                        // actually being entered.
                        if (racingLine.TryGetRouteIdFromLink(targetRegistrationData.linkId, out linkId) && linkId == targetRouteId)
                        {
                            routeTransition.transitionMainToExit = true;
                            routeTransition.transitionMainToMain = false;
                            routeTransition.transitionEntranceToMain = false;
                            routeTransition.transitionRegistrationData = targetRegistrationData;
                            var isRight = TrafficCarModuleHelpers.IsRouteOnRight(racingLine, targetRouteId);
                            // A route tag giving zero lanes is raised to one, so the lane count
                            // used later is never zero.
                            var newLaneCount = (uint)math.max(1, TrafficCarModuleHelpers.GetLaneCountFromRouteTag(racingLine, targetRouteId));
                            UpdateLaneComponentDataOnSecondaryRoute(ref aiLaneComponentData, ref routeTransition, isRight, newLaneCount);
                            return;
                        }
                    }
                
                }
                else if (transitionEntranceToMain && !routeTransition.transitionEntranceToMain)
                {
                    RacingLineRouteId routeId = default;
                    // The side is taken from the route the car is leaving, found through its
                    // current link. This branch runs only when that route is not the main route.
                    if (racingLine.TryGetRouteIdFromLink(currentLinkId, out routeId) && routeId != racingLine.GetMainRouteId())
                    {
                        routeTransition.transitionEntranceToMain = true;
                        routeTransition.transitionMainToMain = false;
                        routeTransition.transitionMainToExit = false;

                        var isRight = TrafficCarModuleHelpers.IsRouteOnRight(racingLine, routeId);

                        var newLaneCount = GCU3RacingLineHelpers.GetLaneCountFromGateWaypoint(targetWaypointsFlag, aiLaneComponentData.laneCount);

                        UpdateLaneComponentDataOnSecondaryRoute(ref aiLaneComponentData, ref routeTransition, isRight, newLaneCount);
                        return;
                    }
                }
                else if (transitionMainToMain && !routeTransition.transitionMainToMain)
                {
                    routeTransition.transitionMainToMain = true;
                    routeTransition.transitionMainToExit = false;
                    routeTransition.transitionEntranceToMain = false;

                    var newLaneCount = GCU3RacingLineHelpers.GetLaneCountFromGateWaypoint(targetWaypointsFlag, aiLaneComponentData.laneCount);

                    // Main-to-main changes use the current route status, so the side used for the
                    // lane shift comes from the next nearby route rather than the target.
                    UpdateLaneComponentDataOnMainRoute(ref aiLaneComponentData, ref routeTransition, routeStatus.CurrentRouteId, racingLine, currentLinkId, newLaneCount);
                    
                    return;
                }
                else
                {
                    
                    // An incoming transition kind that is already recorded resets all three kinds,
                    // so the same kind can trigger again on the next call.
                    routeTransition.transitionMainToExit = false;
                    routeTransition.transitionMainToMain = false;
                    routeTransition.transitionEntranceToMain = false;
                    return;
                }
            }
            else
            {
                // isInTransition mirrors the input here. Once no transition is reported, the
                // entrance and main-to-main kinds are dropped, but main-to-exit stays set and
                // keeps refreshing the registration data.
                routeTransition.isInTransition = isInRouteTransition;
                if (!isInRouteTransition)
                {
                    routeTransition.transitionMainToMain = false;
                    routeTransition.transitionEntranceToMain = false;
                }
                if (routeTransition.transitionMainToExit)
                {
                    routeTransition.transitionRegistrationData = targetRegistrationData;
                }
            }
        }
        
        

        /// <summary>
        /// Leaves everything untouched when the lane count is unchanged. Otherwise it flags the
        /// transition and remaps the lane index before storing the new count, because the remap
        /// needs the old count.
        /// </summary>
        public static void UpdateLaneComponentDataOnSecondaryRoute(ref AiLaneComponentData aiLaneComponentData,
            ref TrafficAiRouteTransition aiRouteTransition,
            bool isRight,
            uint newLaneCount)
        {
            if (aiLaneComponentData.laneCount == newLaneCount)
            {
                return;
            }

            aiRouteTransition.isInTransition = true;
            aiLaneComponentData.laneIndex = ComputeNewLaneIndex(aiLaneComponentData.laneCount, newLaneCount, aiLaneComponentData.laneIndex, isRight);
            aiLaneComponentData.laneCount = newLaneCount;
        }

        /// <summary>
        /// Remaps a lane index when the lane count changes. Lanes are added or removed on the right
        /// side when isRightSide is true, and on the left side otherwise, with left-side changes
        /// keeping the index where it fits.
        /// </summary>
        static uint ComputeNewLaneIndex(uint oldLaneCount, uint newLaneCount, uint currentIndex, bool isRightSide)
        {
            if (oldLaneCount == newLaneCount)
            {
                return math.min(currentIndex, newLaneCount - 1);
            }

            // Unsigned subtraction wraps when the count shrinks. Casting to int turns it back into
            // the negative difference, e.g. old 4, new 2 gives -2 and an absolute difference of 2.
            var deltaLaneCount = newLaneCount - oldLaneCount;
            var isLaneCountDecreasing = ((int)deltaLaneCount) < 0;
            var absDifferenceLaneCount = (uint)math.abs((int)deltaLaneCount);

            if (isLaneCountDecreasing)
            {
                // Pas d'importance si on est à gauche ou à droite, on retire des voies
                if (!isRightSide)
                {
                    return math.min(currentIndex, newLaneCount - 1);
                }
                
                // Right-side removal shifts the index down by the difference. For example, index 3
                // going from 4 to 2 lanes becomes 1; the result is kept between 0 and the last new
                // lane.
                var currentIndexAfterTransition = (int)currentIndex - absDifferenceLaneCount;
                return (uint)(math.min(math.max(0, currentIndexAfterTransition), newLaneCount - 1));
            }
            
            // Pas d'importance si on est à gauche ou à droite, on ajoute des voies
            if (!isRightSide)
            {
                return currentIndex;
            }

            // Right-side addition shifts the index up. For example, index 1 going from 2 to 3
            // lanes becomes 2.
            return currentIndex + absDifferenceLaneCount;
        }

        /// <summary>
        /// Same update as the secondary-route version, but the side comes from the route nearest
        /// ahead of the current link.
        /// </summary>
        public static void UpdateLaneComponentDataOnMainRoute(ref AiLaneComponentData aiLaneComponentData,
            ref TrafficAiRouteTransition aiRouteTransition, in RacingLineRouteId currentRouteId,
            in Drasario.RacingLine.DOTS.RacingLine racingLine, in RacingLineGateLinkId currentLinkId, uint newLaneCount)
        {

            if (aiLaneComponentData.laneCount == newLaneCount)
            {
                return;
            }

            var nextRouteId = FindNextClosestRouteFromLinkId(racingLine, currentRouteId, currentLinkId);
            var isOnRight = TrafficCarModuleHelpers.IsRouteOnRight(racingLine, nextRouteId);
            var newLaneIndex = FindNewLaneIndex((int)aiLaneComponentData.laneIndex, (int)aiLaneComponentData.laneCount, (int)newLaneCount, isOnRight);

            aiRouteTransition.isInTransition = true;
            aiLaneComponentData.laneIndex = (uint)newLaneIndex;
            aiLaneComponentData.laneCount = newLaneCount;
        }
        
        /// <summary>
        /// Picks the route whose side decides the lane shift. Off the main route, the answer is
        /// always the main route.
        /// </summary>
        static RacingLineRouteId FindNextClosestRouteFromLinkId(in Drasario.RacingLine.DOTS.RacingLine racingLine, in RacingLineRouteId currentRouteId, in RacingLineGateLinkId currentLinkId)
        {
            var mainRouteId = racingLine.GetMainRouteId();
            // On the main route, a link joining a right-side entrance route returns that route
            // directly.
            if (currentRouteId != mainRouteId)
            {
                return mainRouteId;
            }
            
            // check si sur une branche
            if (GCU3RacingLineHelpers.IsLinkBetweenRoutes(racingLine, currentLinkId, out var newRouteId)
                && TrafficCarModuleHelpers.IsRouteOnRight(racingLine, newRouteId)
                && TrafficCarModuleHelpers.IsRouteEntrance(racingLine, newRouteId))
            {
                return newRouteId;
            }

            // Otherwise it scans every non-main route and measures how far its first gate lies
            // ahead of the current link's from-gate, as normalized distance along the main route.
            var gateLinkId = racingLine.GetGateLinkGatesIds(currentLinkId);
            var normalizeDistance = racingLine.GetNormalizedRouteDistance(mainRouteId, gateLinkId.fromGateId);
            var closestRouteId = mainRouteId;
            var closestDistance = float.MaxValue;
            var routeCsount = racingLine.RoutesCount;
            for (int i = 0; i < routeCsount; i++)
            {
                var racingLineRouteId = racingLine.GetRouteId(i);
                if (racingLineRouteId == mainRouteId)
                {
                    continue;
                }
                var racingLineRoute = racingLine.GetRoute(racingLineRouteId);
                var routeGateLinkIds = racingLine.GetGateLinkGatesIds(racingLineRoute.fromGateLinkId);
                // Only routes strictly ahead count. With the current gate at 0.4 and routes
                // starting at 0.3, 0.55 and 0.7, the one at 0.55 wins with 0.15.
                var distance = racingLine.GetNormalizedRouteDistance(mainRouteId, routeGateLinkIds.fromGateId) - normalizeDistance;
                if (distance > 0 && distance < closestDistance)
                {
                    closestRouteId = racingLineRouteId;
                    closestDistance = distance;
                }

            }
            
            // If no route starts ahead, the main route is returned.
            return closestRouteId;
        }
        
        /// <summary>
        /// On the right side the index is kept and only clamped to the new last lane. On the left
        /// side it shifts by the change in count, e.g. index 1 from 3 to 4 lanes becomes 2, and
        /// index 3 from 4 to 2 lanes becomes 1.
        /// </summary>
        static int FindNewLaneIndex(int previousLaneIndex, int previousLaneCount, int currentLaneCount, bool isRight)
        {
            if (isRight)
            {
                return math.min(previousLaneIndex, currentLaneCount - 1);
            }

            var deltaLaneCount = previousLaneCount - currentLaneCount;
            return math.clamp(previousLaneIndex - deltaLaneCount, 0, currentLaneCount - 1);
        }
    }
}
