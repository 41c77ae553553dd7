/*
 * Finds blocks around an oriented road node: the forward and backward getters swap the node's
 * ForwardParent and BackwardParent when the orientation is reversed, and the next parent after a
 * block comes from the node. A parent that is not a Block gives null.
 */
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork {
    public static class OrientedBlockSplineNodeExtensions {
        public static Block GetForwardParent(this OrientedNode<RoadNode, RoadArc> node)
            => (node.Reversed ? node.Node.BackwardParent : node.Node.ForwardParent) as Block;

        public static Block GetBackwardParent(this OrientedNode<RoadNode, RoadArc> node)
            => (node.Reversed ? node.Node.ForwardParent : node.Node.BackwardParent) as Block;

        public static Block GetNextParent(this OrientedNode<RoadNode, RoadArc> node, Block block) =>
            node.Node.GetNextParent(block) as Block;
    }
}
