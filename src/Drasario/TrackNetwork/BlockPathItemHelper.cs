/*
 * Reads the index of the parent of a road path item's arc as a block index.
 */
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork {
    public static class BlockPathItemHelper {
        public static int GetBlockIndex(this PathItem<RoadNode, RoadArc> roadPathItem)
        {
            return roadPathItem.Arc.GetParent().Index;
        }
    }
}
