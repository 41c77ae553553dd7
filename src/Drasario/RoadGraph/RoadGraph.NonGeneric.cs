namespace Drasario.RoadGraph
{
    /// <summary>
    /// Concrete road graph for the road node and arc types.
    /// </summary>
    public class RoadGraph : RoadGraph<RoadNode, RoadArc> {
        /// <summary>
        /// Deep copy: new nodes and arcs with the same data, links and parents, so the copy can be
        /// transformed or reversed without touching this graph.
        /// </summary>
        public RoadGraph Clone()
        {
            var clone = new RoadGraph();
            var nodes = new RoadNode[Nodes.Count];
            for (int i = 0; i < nodes.Length; i++)
            {
                nodes[i] = Nodes[i].Clone();
                clone.AddNode(nodes[i]);
            }
            for (int i = 0; i < Arcs.Count; i++)
            {
                RoadArc arc = Arcs[i];
                var copy = new RoadArc(nodes[arc.SourceNode.Index], nodes[arc.TargetNode.Index], arc.Parent);
                copy.CopyDataFrom(arc);
                clone.AddArc(copy);
            }
            return clone;
        }
    }
}
