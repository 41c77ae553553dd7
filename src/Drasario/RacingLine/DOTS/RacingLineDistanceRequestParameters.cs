/*
 * Carries the gate-link eligibility settings and the route eligibility settings for one distance
 * request. The forward walk in RacingLineDistancesRequests passes the gate-link part to each
 * IsGateLinkEligible test.
 */
namespace Drasario.RacingLine.DOTS
{
    public readonly struct RacingLineDistanceRequestParameters
    {
        public readonly GateLinkEligibilityParameters GateLinkEligibilityParameters;
        public readonly RouteEligibilityParameters RouteEligibilityParameters;

        public RacingLineDistanceRequestParameters(GateLinkEligibilityParameters gateLinkEligibilityParameters, RouteEligibilityParameters routeEligibilityParameters)
        {
            this.GateLinkEligibilityParameters = gateLinkEligibilityParameters;
            this.RouteEligibilityParameters = routeEligibilityParameters;
        }
    }
}
