/*
 * Component grouping a heatmap's owner location, distance, track data and plane data.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct HeatMapData : IComponentData, IQueryTypeParameter
    {
        public HeatMapOwnerLocationData heatMapOwnerLocationData;
        public HeatMapDistance heatMapDistance;
        public MapTrackData mapTrackData;
        public MapPlaneData mapPlaneData;
    }
}
