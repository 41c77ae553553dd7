using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Decreased memory version of AttractionMapSettings
    /// </summary>
    public struct AiAttractionMapSettings
    {
        /// <summary>
        /// Value added to attraction value of a HeatmapTile which holds the path.
        /// </summary>
        public float pathCenterAttraction;

        /// <summary>
        /// <para>Defines the quantity of HeatmapTiles to the left and right of the tile which hold the path actually.</para>
        /// <para>Used to create a height before reaching path center in the lateral axis.</para>
        /// </summary>
        public float pathCenterHalfWidth;

        /// <summary>
        /// Value added to attraction values of the HeatmapTiles which locate on the racing limits (right and left edges).
        /// </summary>
        public float racingLimitsAttraction;

        /// <summary>
        /// Value added to attraction values of the HeatmapTiles which locate on the side of the road.
        /// </summary>
        public float roadSideAttraction;

        /// <summary>
        /// Negative decreasing rate of the attraction values.
        /// </summary>
        public float attractionDecreaseRate;
    }
}
