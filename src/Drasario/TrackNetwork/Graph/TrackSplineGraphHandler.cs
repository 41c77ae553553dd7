/*
 * Generic spline graph handler for the track; its constructor passes the spline graph to the base
 * class and adds no members.
 */
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork.Graph
{
    /// <summary>
    /// </summary>
    public class TrackSplineGraphHandler<TNode, TArc>: SplineGraphHandler<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
    {
        public TrackSplineGraphHandler(SplineGraph<TNode,TArc> splineGraph): base(splineGraph)
        {
        }
    }
}
