/*
 * Holds the small value types that route planning passes around: a bundle of one heat map's
 * identity, track and owner location data together with its attraction and repulsion buffers, a
 * steering target candidate pairing a cell index with its attraction, and a comparer that orders
 * candidates.
 */
namespace Drasario.Ai.DOTS
{
    using System.Collections.Generic;
    using Unity.Collections;
    using Unity.Entities;

    public static class RoutePlanificationRequests
    {
        public readonly struct HeatmapDataParameters
        {
            public readonly HeatmapIdentity heatmapIdentity;
            public readonly MapTrackData mapTrackData;
            public readonly HeatMapOwnerLocationData heatMapOwnerLocationData;
            public readonly DynamicBuffer<AttractionMapElement> attractionMaps;
            public readonly DynamicBuffer<RepulsionMapElement> repulsionMaps;

            public HeatmapDataParameters
            (
                HeatmapIdentity heatmapIdentity,
                MapTrackData mapTrackData,
                HeatMapOwnerLocationData heatMapOwnerLocationData,
                DynamicBuffer<AttractionMapElement> attractionMaps,
                DynamicBuffer<RepulsionMapElement> repulsionMaps
            )
            {
                this.heatmapIdentity = heatmapIdentity;
                this.mapTrackData = mapTrackData;
                this.heatMapOwnerLocationData = heatMapOwnerLocationData;
                this.attractionMaps = attractionMaps;
                this.repulsionMaps = repulsionMaps;
            }
        }

        /// <summary>
        /// One heat map cell that passed the obstacle test; the constructor's attraction argument
        /// is stored in heatmapAttraction.
        /// </summary>
        public readonly struct SteeringTargetCandidate
        {
            public readonly int heatmapIndex;
            public readonly ushort heatmapAttraction;

            public SteeringTargetCandidate(int heatmapIndex, ushort attraction)
            {
                this.heatmapIndex = heatmapIndex;
                this.heatmapAttraction = attraction;
            }
        }

        public struct SteeringTargetCandidateComparer : IComparer<SteeringTargetCandidate>
        {
            /// <summary>
            /// Orders by heatmapIndex ascending and ignores attraction, so two candidates on the
            /// same cell compare equal; sorting with it puts the search-order list from
            /// FindSteeringTargetCandidates back into index order.
            /// </summary>
            public int Compare(SteeringTargetCandidate x, SteeringTargetCandidate y)
            {
                return x.heatmapIndex.CompareTo(y.heatmapIndex);
            }
        }
    }
}
