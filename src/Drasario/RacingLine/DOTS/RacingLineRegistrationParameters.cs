/*
 * Bundles the gate-link eligibility settings and the route eligibility settings used to register a
 * position on the racing line, together with the StopOnFirstEligibleResult flag.
 */
namespace Drasario.RacingLine.DOTS
{
    public readonly struct RacingLineRegistrationParameters
    {
        public readonly GateLinkEligibilityParameters GateLinkRegistrationParameters;
        public readonly RouteEligibilityParameters RouteEligibilityParameters;

        // This param is merely a clarification in front of multiple bools
        public readonly bool StopOnFirstEligibleResult;
        /// <summary>
        /// StopOnFirstEligibleResult is false when the argument is left out.
        /// </summary>
        public RacingLineRegistrationParameters(GateLinkEligibilityParameters gateLinkRegistrationParameters, RouteEligibilityParameters routeEligibilityParameters, bool stopOnFirstEligibleResult = false)
        {
            GateLinkRegistrationParameters = gateLinkRegistrationParameters;
            StopOnFirstEligibleResult = stopOnFirstEligibleResult;
            this.RouteEligibilityParameters = routeEligibilityParameters;
        }
    }
}
