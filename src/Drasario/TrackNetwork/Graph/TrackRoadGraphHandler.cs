/*
 * Generic road graph handler for the track; its constructor passes the graph to the base class and
 * adds no members.
 */
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork.Graph
{
    /// <summary>
    /// </summary>
    public class TrackRoadGraphHandler<TNode, TArc>: RoadGraphHandler<TNode, TArc> where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
    {
        public TrackRoadGraphHandler(RoadGraph<TNode, TArc> roadGraph) : base(roadGraph)
        {
        }
    }
}
