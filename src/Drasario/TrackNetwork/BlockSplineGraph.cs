/*
 * Road graph whose arcs belong to blocks, so welding and splitting nodes also updates each block's
 * connections and links and can rebuild the blocks involved.
 */
namespace Drasario.TrackNetwork
{
    using Drasario.Common;
    using Drasario.RoadGraph;

    public class BlockSplineGraph : RoadGraph<RoadNode, RoadArc>
    {
        /// <summary>
        /// Both nodes must have at least one arc, since the parent blocks are read from Arcs[0].
        /// The connection swap and link are done before the base weld. With postWeld set, both
        /// blocks are rebuilt afterwards.
        /// </summary>
        public override void Weld(RoadNode source, RoadNode target, bool postWeld = true)
        {
            Block sourceParent = source.Arcs[0].GetParent();
            Block targetParent = target.Arcs[0].GetParent();

            sourceParent.Connections.Replace(source, target);
            sourceParent.Track.BlockLinkGraph.AddLink(sourceParent, targetParent);

            base.Weld(source, target, postWeld);
            
            if (postWeld)
            {
                sourceParent.Create(true, false);
                targetParent.Create(true, false);
            }
        }

        public override void OnEditorWeld()
        {
            base.OnEditorWeld();
            // Needs at least one arc, since the track is found through the first arc's block.
            Arcs[0].GetParent().Track.ReindexBlocks("Weld");
        }

        /// <summary>
        /// Returns null, doing nothing, when the node has no forward arc or the base split fails.
        /// The other block is read before splitting, while both blocks still meet at the node.
        /// </summary>
        public override RoadNode Split(RoadNode node, System.Func<RoadArc, bool> splitFunction = null, bool postSplit = true)
        {
            var tempArc = node.FirstForwardArc;

            if(tempArc == null)
            {
                return null;
            }

            Block ForwardParent = tempArc.GetParent();
            var arc = node.GetFirstArcInOtherParent(ForwardParent);
            Block otherParent = arc != null ? arc.GetParent() : null;

            if(splitFunction == null)
            {
                // By default the split picks out the arcs of the forward arc's block.
                splitFunction = (Arc) => 
                {
                    return Arc.GetParent() == ForwardParent;
                };
            }

            var other = base.Split(node, splitFunction, postSplit);

            if (other == null)
            {
                return null;
            }

            ForwardParent.Connections.Replace(node, other);

            if (otherParent != null)
            {
                // Links are removed in both directions.
                ForwardParent.Graph.RemoveLink(ForwardParent, otherParent);
                otherParent.Graph.RemoveLink(otherParent, ForwardParent);
            }

            if (postSplit)
            {
                ForwardParent.Create(true, false);

                if (otherParent != null)
                {
                    otherParent.Create(true, false);
                }
            }

            return other;
        }

        /// <summary>
        /// Invalidates every arc in turn.
        /// </summary>
        public void Invalidate()
        {
            for (int i = 0; i < Arcs.Count; i++)
            {
                Arcs[i].Invalidate();
            }
        }
    }
}
