/*
 * Shortest path search between two spline locations. The visitor starts at the start location and
 * stops the first time it visits the arc whose graph index equals the end location's, and the path
 * is then completed back to that arc. Subclasses may force the starting direction.
 */
namespace Drasario.RoadGraph
{
  public class
    ShortestPathFinder<TNode, TArc> : DistanceRecorder<TNode, TArc>
    where TNode : SplineNode<TNode, TArc>
    where TArc : SplineArc<TNode, TArc>
  {
    public ShortestPathFinder(Graph<TNode, TArc> graph) : base(graph)
    {
      Visitor.VisitArc += OnVisitArc;
    }

    public void FindPath(SplineLocation startLocation, SplineLocation endLocation, Path<TNode, TArc> path)
    {
      _endLocation = endLocation;
      // Resetting here stops a result from an earlier call being reused; if the end arc is never
      // reached, the path stays empty.
      _endArc = null;

      Clear();
      path.Clear();

      Start(startLocation, GetStartLocationForcedDirection(startLocation));

      // The path is only built if the end arc was reached
      if (_endArc != null)
        Visitor.CompletePath(ref path, _endArc);
    }

    protected virtual StartingArcForcedDirection GetStartLocationForcedDirection(SplineLocation startLocation)
    {
      return StartingArcForcedDirection.None;
    }

    private void OnVisitArc(TArc arc, bool reversed, VisitParameters parameters)
    {
      if (arc.Index == _endLocation.ArcIndex)
      {
        _endArc = arc;
        parameters.Stop();
      }
    }

    private SplineLocation _endLocation;
    private TArc _endArc;
  }
}
