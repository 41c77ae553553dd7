using System.Collections.Generic;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Graph helpers the block graph code calls: a copy of a road graph (so a shared model graph
    /// can be transformed without touching the original) and an in-place replacement in a list.
    /// </summary>
    public static class BlockGraphExtensions
    {
        /// <summary>
        /// New graph with a copy of every node and arc; arcs join the copies of their end nodes and
        /// keep their parent.
        /// </summary>
        public static Drasario.RoadGraph.RoadGraph Clone(this Drasario.RoadGraph.RoadGraph graph)
        {
            var clone = new Drasario.RoadGraph.RoadGraph();
            for (int i = 0; i < graph.Nodes.Count; i++)
                clone.AddNode(graph.Nodes[i].Clone());
            for (int i = 0; i < graph.Arcs.Count; i++)
            {
                RoadArc arc = graph.Arcs[i];
                var copy = new RoadArc(clone.Nodes[arc.SourceNode.Index], clone.Nodes[arc.TargetNode.Index], arc.Parent);
                copy.CopyDataFrom(arc);
                clone.AddArc(copy);
            }
            return clone;
        }

        /// <summary>
        /// Puts newItem where oldItem stands; does nothing when oldItem is not in the list.
        /// </summary>
        public static void Replace<T>(this List<T> list, T oldItem, T newItem)
        {
            int index = list.IndexOf(oldItem);
            if (index >= 0)
                list[index] = newItem;
        }
    }
}
