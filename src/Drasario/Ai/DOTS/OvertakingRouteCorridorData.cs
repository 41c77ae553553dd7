using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Data describing a corridor along the route that can be used for an overtake.
    /// </summary>
    public struct OvertakingRouteCorridorData
    {
        /// <summary>
        /// Lateral deviation range at the start of the corridor
        /// </summary>
        public float2 startLateralDeviationRange;

        /// <summary>
        /// Smallest lateral deviation range found along the corridor
        /// </summary>
        public float2 smallestLateralDeviationRange;

        /// <summary>
        /// Extremum lateral deviation range found along the corridor
        /// </summary>
        public float2 extremumLateralDeviationRange;

        /// <summary>
        /// Minimum width of the corridor (m)
        /// </summary>
        public float minWidth;

        /// <summary>
        /// Distance at which the minimum width is found (m)
        /// </summary>
        public float minWidthDistance;

        /// <summary>
        /// Length of the corridor (m)
        /// </summary>
        public float length;

        /// <summary>
        /// A corridor is valid when it has a width.
        /// </summary>
        public bool IsValid => minWidth != 0f;

        /// <summary>
        /// Empty corridor
        /// </summary>
        public static readonly OvertakingRouteCorridorData NULL = new OvertakingRouteCorridorData
        {
            length = 0f,
            startLateralDeviationRange = float2.zero,
            smallestLateralDeviationRange = float2.zero,
            extremumLateralDeviationRange = float2.zero,
            minWidth = 0f,
            minWidthDistance = 0f
        };
    }
}
