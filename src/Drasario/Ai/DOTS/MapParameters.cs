/*
 * Input bundle for one map: byte resolution, heatmap index, distance, plane data and track data.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct MapParameters
    {
        public byte mapResolution;
        public HeatMapIndex heatMapIndex;
        public HeatMapDistance heatMapDistance;
        public MapPlaneData mapPlaneData;

        public MapTrackData mapTrackData;
    }
}
