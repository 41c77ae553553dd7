/*
 * Read-only bundle of route filter options: a switch to use them, a preferred-route array, and
 * whether routes not in the array are discarded.
 */
using Unity.Collections;

namespace Drasario.RacingLine.DOTS
{
    public readonly struct RouteEligibilityParameters
    {
        public readonly bool UseRouteEligibilityParameters;
        public readonly NativeArray<RacingLinePreferredRoute> RacingLinePreferredRoutes;
        public readonly bool DiscardUnspecifiedRoutes;

        public RouteEligibilityParameters(bool useRouteEligibilityParameters,
            NativeArray<RacingLinePreferredRoute> racingLinePreferredRoutes, bool discardUnspecifiedRoutes)
        {
            UseRouteEligibilityParameters = useRouteEligibilityParameters;
            // Only the NativeArray handle is copied, so this struct shares the caller's native
            // memory and does not dispose it.
            RacingLinePreferredRoutes = racingLinePreferredRoutes;
            DiscardUnspecifiedRoutes = discardUnspecifiedRoutes;
        }

        /// <summary>
        /// NULL holds a default NativeArray that was never created, so its elements must not be
        /// read.
        /// </summary>
        public static readonly RouteEligibilityParameters NULL = new RouteEligibilityParameters(false,
            default, false);
    }
}
