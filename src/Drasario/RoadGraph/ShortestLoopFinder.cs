using UnityEngine;

namespace Drasario.RoadGraph
{
  /// <summary>
  /// Find the shortest loop starting from an arc
  /// </summary>
  /// <typeparam name="TNode"></typeparam>
  /// <typeparam name="TArc"></typeparam>
  public class
    ShortestLoopFinder<TNode, TArc> : DistanceRecorder<TNode, TArc>
    where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    public ShortestLoopFinder(Graph<TNode, TArc> graph) : base(graph)
    {
      Visitor.VisitNode += OnVisitNode;
      Visitor.VisitArc += OnVisitArc;
    }

    /// <summary>
    /// Leaves from one end of the looping arc and searches back to its other end; the looping arc
    /// is added at both ends of the path.
    /// </summary>
    public void FindLoop(SplineLocation loopingLocation, Path<TNode, TArc> path)
    {
      _loopingArc = Graph.Arcs[loopingLocation.ArcIndex];
      var reversedLoop = IsLoopReversed(_loopingArc);

      _startNode = reversedLoop ? _loopingArc.SourceNode : _loopingArc.TargetNode;
      _endNode = reversedLoop ? _loopingArc.TargetNode : _loopingArc.SourceNode;

      // Reset so a path from an earlier search is not built when the end node is not reached.
      _loopSuccessful = false;

      Clear();
      path.Clear();

      // Start the visitor, this should find the shortest path
      Start(_startNode, StartingArcForcedDirection.None);

      // The loop path is only built if the end node was reached
      if (_loopSuccessful)
      {
        Visitor.CompletePath(ref path, _endNode);
        path.AddArcAtBegin(_loopingArc, reversedLoop);
        path.AddArcAtEnd(_loopingArc, reversedLoop);
      }
    }

    protected virtual bool IsLoopReversed(TArc _loopingArc)
    {
      return false;
    }

    protected override float ArcOverheadCost(TArc arc)
    {
      // Stops the search from closing the loop by travelling the looping arc itself.
      if (arc == _loopingArc) // don't allow entry on the remaining loop arc
        return Mathf.Infinity;
      else
        return base.ArcOverheadCost(arc);
    }

    private void OnVisitNode(TNode node, VisitParameters parameters)
    {
      if (node == _endNode)
      {
        _loopSuccessful = true;
        parameters.Stop();
      }
    }

    private void OnVisitArc(TArc arc, bool reversed, VisitParameters parameters)
    {
      // Reaching the looping arc ends the search without setting success.
      if (arc == _loopingArc)
        parameters.Stop();
    }

    private TNode _startNode;
    private TNode _endNode;
    private TArc _loopingArc;
    private bool _loopSuccessful;
  }
}
