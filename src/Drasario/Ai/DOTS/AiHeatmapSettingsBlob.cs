/*
 * Blob layout for heatmap settings: heatmap count, resolution, an obstacle filter flag, and the
 * attraction and repulsion map settings. The count and resolution are bytes, so each is capped at
 * 255.
 */
namespace Drasario.Ai.DOTS
{
    public struct AiHeatmapSettingsBlob
    {
        public byte heatmapCount;
        public byte heatmapResolution;
        public bool routeObstaclesAreLateralOpponentsOnly;

        public AiAttractionMapSettings attractionMapSettings;
        public AiRepulsionMapSettings repulsionMapSettings;
    }
}
