/*
 * Route-planning blob holding the repulsion threshold for obstacles and limits on heatmap index
 * and attraction ratio differences.
 */
using System;

namespace Drasario.Ai.DOTS
{
    public struct AiRoutePlanificationParametersBlob
    {
        public float MinRepulsionRatioConsideredAnObstacle;
        public int MaxHeatmapIndexDifference;
        public float MaxHeatmapAttractionRatioDifference;
        /// <summary>
        /// Kept in the struct but marked obsolete; AiHeatmapSettingsBlob carries this flag.
        /// </summary>
        [Obsolete("This settings has been moved to heatmap settings. Do not use it.")]
        public bool RouteObstaclesAreLateralOpponentsOnly;
    }
}
