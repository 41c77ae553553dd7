/*
 * Measures distances along a route of gate links. The forward walks start at a registration and
 * add each link's length, scaled by the part of that link actually travelled. A walk stops at the
 * first link whose eligibility test accepts a target position, or at the link that holds a target
 * registration. It visits at most the route's link count, and it wraps from the last link to the
 * first only on looping routes. The MainRoute wrappers first reject any registration that is not
 * on the main route. The normalized helpers give the shortest separation around a [0,1] lap.
 */
namespace Drasario.RacingLine.DOTS
{
    using Unity.Burst;
    using Unity.Entities;
    using Unity.Mathematics;
    using System.Runtime.CompilerServices;

    public static class RacingLineDistancesRequests
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeRacingLineForwardDistanceOnMainRoute(RacingLineRegistrationData from,
            float3 toPosition,
            RacingLine racingLine,
            RacingLineDistanceRequestParameters parameters,
            out RacingLineDistanceRequestOutput output)
        {
            // Preset to NULL, so each early false return leaves a float.MaxValue distance and
            // HasFoundClosestGate false.
            output = RacingLineDistanceRequestOutput.NULL;

            if (!racingLine.TryGetRouteIdFromLink(from.linkId, out var fromRouteId))
            {
                return false;
            }

            var mainRouteId = racingLine.GetMainRouteId();

            if (fromRouteId != mainRouteId)
            {
                return false;
            }

            return TryComputeRacingLineForwardDistance(from, toPosition, racingLine, fromRouteId, parameters, out output);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeRacingLineForwardDistance(RacingLineRegistrationData from, 
            float3 toPosition,
            RacingLine racingLine,
            RacingLineRouteId routeId,
            RacingLineDistanceRequestParameters parameters,
            out RacingLineDistanceRequestOutput output)
        {
            output = RacingLineDistanceRequestOutput.NULL;

            var gateLinkEligibilityParameters = parameters.GateLinkEligibilityParameters;

            ref var gatePositions = ref racingLine.GetGatePositionsArray();
            ref var gateUpDirections = ref racingLine.GetGateUpDirectionsArray();
            ref var gateRightDirection = ref racingLine.GetGateRightDirectionArray();
            ref var gateLinks = ref racingLine.GetGateLinksArray();
            ref var gateNormals = ref racingLine.GetGateNormalsArray();
            ref var gateWaypoints = ref racingLine.GetGateWaypointsArray();
            ref var linkDistances = ref racingLine.GetLinkDistancesArray();

            var routeDescriptor = racingLine.GetRoute(routeId);
            var fromRegistrationData = from;

            // The route is walked as a run of link indices from firstLinkId to lastLinkId.
            // linkCount caps how many links are examined, so a looping route is gone round at most
            // once.
            var linkCount = racingLine.GetLinksCountInRoute(routeDescriptor);
            var firstLinkId = racingLine.GetGateLinkIndex(routeDescriptor.fromGateLinkId);
            var lastLinkId = racingLine.GetGateLinkIndex(routeDescriptor.toGateLinkId);

            var isRouteLooping = racingLine.IsRouteLooping(routeId);

            // Fraction of the starting link already covered. It is taken off the starting link's
            // share only.
            var longitudinalRegistration = fromRegistrationData.longitudinalRegistration;

            var currLink = racingLine.GetGateLinkIndex(fromRegistrationData.linkId);

            var totalDistance = 0f;

            for (var linkCounter = 0; linkCounter < linkCount; linkCounter++)
            {
                var fromGateIndex = racingLine.GetGateIndex(gateLinks[currLink].currentGate);
                var toGateIndex = racingLine.GetGateIndex(gateLinks[currLink].nextGate);

                // Each link is tested against the target using its two gates' positions, up, right
                // and normal directions and track limits. longValue becomes the ratio of the
                // returned registration.
                if (RacingLineAnalysisHelpers.IsGateLinkEligible(toPosition,
                    gatePositions[fromGateIndex],
                    gatePositions[toGateIndex],
                    gateUpDirections[fromGateIndex],
                    gateUpDirections[toGateIndex],
                    gateRightDirection[fromGateIndex],
                    gateRightDirection[toGateIndex],
                    gateNormals[fromGateIndex],
                    gateNormals[toGateIndex],
                    gateWaypoints[fromGateIndex].TrackLimits,
                    gateWaypoints[toGateIndex].TrackLimits,
                    in gateLinkEligibilityParameters,
                    out var longValue,
                    out var _))
                {
                    // Example: start at ratio 0.25 on a link of length 10, and the target is
                    // accepted on the next link of length 20 at longValue 0.5. The else branch
                    // adds 10 × 0.75, this line adds 20 × 0.5, giving 17.5. On the starting link
                    // the share is negative when longValue is below the start ratio.
                    var gateLinkDistance = linkDistances[currLink] * (longValue - longitudinalRegistration);
                    totalDistance += gateLinkDistance;
                    
                    output = new RacingLineDistanceRequestOutput(new RacingLineRegistrationData(racingLine.GetGateLinkId(currLink), longValue), totalDistance, true);

                    return true;
                }
                else
                {
                    var gateLinkDistance = linkDistances[currLink] * (1 - longitudinalRegistration);
                    // Later links are entered at their start, so their shares count from ratio 0.
                    longitudinalRegistration = 0;

                    totalDistance += gateLinkDistance;
                }

                // Past the route's last link index the walk jumps to the first link on a looping
                // route and ends on an open route.
                if (currLink + 1 > lastLinkId)
                {
                    if (!isRouteLooping)
                    {
                        break;
                    }

                    currLink = firstLinkId;
                }
                else
                {
                    currLink++;
                }
            }

            // No link accepted the target. The output keeps the link where the walk ended at ratio
            // 1 and the summed distance, with isSuccess false.
            output = new RacingLineDistanceRequestOutput(new RacingLineRegistrationData(racingLine.GetGateLinkId(currLink), 1), totalDistance, false);

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryComputeRacingLineForwardDistanceOnMainRoute(RacingLineRegistrationData from, RacingLineRegistrationData to, RacingLine racingLine, out float distance)
        {
            distance = float.MaxValue;

            if (!racingLine.TryGetRouteIdFromLink(from.linkId, out var fromRouteId))
            {
                return false;
            }

            if (!racingLine.TryGetRouteIdFromLink(to.linkId, out var toRouteId))
            {
                return false;
            }

            var mainRouteId = racingLine.GetMainRouteId();

            // Both ends must lie on the main route; a registration on any other route gives false.
            if (fromRouteId != mainRouteId || toRouteId != mainRouteId)
            {
                return false;
            }

            return TryComputeRacingLineForwardDistance(from, to, racingLine, fromRouteId, out distance);
        }

        // Racing line Forward distance over the link between 'from' and 'to' itself
        // The 'from' can be registered behind the 'to' position
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool TryComputeRacingLineForwardDistance(RacingLineRegistrationData from, RacingLineRegistrationData to, RacingLine racingLine, RacingLineRouteId routeId, out float distance)
        {
            distance = float.MaxValue;
            
            ref var allLinkDistances = ref racingLine.GetLinkDistancesArray();

            var routeDescriptor = racingLine.GetRoute(routeId);

            var linkCount = racingLine.GetLinksCountInRoute(routeDescriptor);
            var firstGateLinkId = racingLine.GetGateLinkIndex(routeDescriptor.fromGateLinkId);
            var lastGateLinkId = racingLine.GetGateLinkIndex(routeDescriptor.toGateLinkId);

            var isRouteLooping = racingLine.IsRouteLooping(routeId);

            var fromRegistrationData = from;
            var toRegistrationData = to;

            var longitudinalRegistration = fromRegistrationData.longitudinalRegistration;
            var fromGateLinkIndex = racingLine.GetGateLinkIndex(fromRegistrationData.linkId);
            var toGateLinkIndex = racingLine.GetGateLinkIndex(toRegistrationData.linkId);

            var totalDistance = 0f;

            for (var linkCounter = 0; linkCounter < linkCount; linkCounter++)
            {
                // Target link reached, so only the ratio gap on this link is added. Example: from
                // ratio 0.2 on a link of length 10 to ratio 0.6 on the next link of length 30
                // gives 10 × 0.8 + 30 × 0.6 = 26. If both lie on the same link with "to" behind
                // "from", the first pass returns a negative distance instead of going round.
                if (fromGateLinkIndex == toGateLinkIndex)
                {
                    totalDistance += allLinkDistances[fromGateLinkIndex] * (toRegistrationData.longitudinalRegistration - longitudinalRegistration);
                    distance = totalDistance;
                    return true;
                }

                var gateLinkDistance = allLinkDistances[fromGateLinkIndex] * (1 - longitudinalRegistration);
                longitudinalRegistration = 0;
                totalDistance += gateLinkDistance;

                // Same wrap rule as the position walk: back to the first link on a looping route,
                // stop on an open one.
                if (fromGateLinkIndex + 1 > lastGateLinkId)
                {
                    if (!isRouteLooping)
                    {
                        break;
                    }

                    fromGateLinkIndex = firstGateLinkId;
                }
                else
                {
                    fromGateLinkIndex++;
                }
            }

            // If "to" is not reached within linkCount links, distance stays float.MaxValue and the
            // partial sum is discarded.
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetMinAbsNormalizedDistanceBetweenLinks(RacingLineRegistrationData from, RacingLineRegistrationData to, RacingLine racingLine)
        {
            // Each registration is first converted to a normalized lap distance by
            // RacingLineHelpers, then the wrap-aware difference is taken.
            var fromNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(from, racingLine);
            var toNormalizedDistance = RacingLineHelpers.GetNormalizedDistance(to, racingLine);

            return GetMinAbsNormalizedDistance(fromNormalizedDistance, toNormalizedDistance);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float GetMinAbsNormalizedDistanceBetweenGates(RacingLineGateId from, RacingLineGateId to, RacingLine racingLine)
        {
            var fromNormalizedDistance = racingLine.GetNormalizedDistance(from);
            var toNormalizedDistance = racingLine.GetNormalizedDistance(to);

            return GetMinAbsNormalizedDistance(fromNormalizedDistance, toNormalizedDistance);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static float GetMinAbsNormalizedDistance(float fromNormalizedDistance, float toNormalizedDistance)
        {
            // Treats both values as points on a [0,1] lap, where a gap over half a lap is shorter
            // going the other way. Example: 0.9 and 0.1 differ by 0.8, which is returned as 0.2.
            // For 0.3 and 0.6 the 0.3 is returned unchanged. Inputs in [0,1] always give a result
            // in [0, 0.5].
            var absDeltaNormalizedDistance = math.abs(toNormalizedDistance - fromNormalizedDistance);

            return absDeltaNormalizedDistance > 0.5f ? 1f - absDeltaNormalizedDistance : absDeltaNormalizedDistance;
        }
    }
}
