/*
 * Tracks a position on a Path as an index into the path's own arc list, plus a Bezier time and a
 * distance measured along that arc from its source to its target. The path may traverse an arc
 * backwards, so every direction-dependent value (end nodes, forward vector, remaining length)
 * checks Path.IsReversed for the current arc. Each item subscribes to the path's expansion event,
 * which keeps its stored index pointing at the same arc when arcs are inserted before it.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
  public class PathItem<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    public PathItem(Path<TNode, TArc> path, int arcIndex, float bezierTime, float bezierLength)
    {
      _path = path;
      _path.PathExpandedEvent += OnPathExpanded;
      _arcIndex = arcIndex;
      _bezierTime = bezierTime;
      _bezierLength = bezierLength;
    }

    public PathItem(Path<TNode, TArc> path, SplineLocation splineLocation)
    {
      _path = path;
      _path.PathExpandedEvent += OnPathExpanded;
      // Maps the graph-wide arc index of the location to a position in this path's arc list. The
      // result is -1 when the path does not contain that arc, which IsValid reports.
      _arcIndex = path.Arcs.FindIndex(arc => arc.Index == splineLocation.ArcIndex);
      _bezierTime = splineLocation.BezierTime;
      _bezierLength = splineLocation.BezierLength;
    }

    ~PathItem()
    {
      if (_path != null)
        _path.PathExpandedEvent -= OnPathExpanded;
    }

    public Path<TNode, TArc> Path
    {
      get { return _path; }
    }

    public int ArcIndex
    {
      get { return _arcIndex; }
      set { _arcIndex = value; }
    }

    public float BezierTime
    {
      get { return _bezierTime; }
      set { _bezierTime = value; }
    }

    public float BezierLength
    {
      get { return _bezierLength; }
      set { _bezierLength = value; }
    }

    public TArc Arc
    {
      get { return _path.Arcs[_arcIndex]; }
    }

    public TNode SourceNode
    {
      get { return Reversed ? Arc.TargetNode : Arc.SourceNode; }
    }

    public TNode TargetNode
    {
      get { return Reversed ? Arc.SourceNode : Arc.TargetNode; }
    }

    public bool Reversed
    {
      get { return _path.IsReversed(_arcIndex); }
    }

    public Vector3 Right
    {
      get { return Vector3.Cross(Forward, Vector3.up).normalized; }
    }

    public Vector3 Position
    {
      get { return _path.Arcs[_arcIndex].GetBezier().GetPosition(_bezierTime); }
    }

    public Vector3 Forward
    {
      get
      {
        if (_path.IsReversed(_arcIndex))
          return -Arc.GetBezier().GetTangent(_bezierTime);

        return Arc.GetBezier().GetTangent(_bezierTime);
      }
    }

    public static PathItem<TNode, TArc> GetItem(Path<TNode, TArc> path, int index, bool reverse)
    {
      // Flipping the request by the path's reversal picks the arc's physical end. For example,
      // GetBegin on an arc the path traverses backwards gets reverse true, so the item lands at
      // time 1 with length equal to the arc length.
      reverse ^= path.IsReversed(index);
      return reverse
        ? new PathItem<TNode, TArc>(path, index, 1, path.Arcs[index].Length)
        : new PathItem<TNode, TArc>(path, index, 0, 0);
    }

    public static PathItem<TNode, TArc> GetBegin(Path<TNode, TArc> path, int index)
    {
      return GetItem(path, index, false);
    }

    public static PathItem<TNode, TArc> GetEnd(Path<TNode, TArc> path, int index)
    {
      return GetItem(path, index, true);
    }

    public static PathItem<TNode, TArc> GetFirst(Path<TNode, TArc> path)
    {
      return GetItem(path, 0, false);
    }

    public static PathItem<TNode, TArc> GetLast(Path<TNode, TArc> path)
    {
      // The path needs at least one arc; an empty path gives index -1.
      return GetItem(path, path.Arcs.Count - 1, true);
    }

    /// <summary>
    /// Get the path item following this path item, if length is negative this will be the path item preceding this one
    /// Length is defined in curvilinear distance along the path.
    /// Recursive version
    /// </summary>
    /// <param name="length"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public void GetPositionRec(float length, out PathItem<TNode, TArc> item)
    {
      var arc = Arc;
      var arcIndex = _arcIndex;

      float pathLength = _bezierLength;
      // The result starts as a copy of this item, so when the walk runs off either end of the
      // path, the early returns leave it at the starting position.
      item = new PathItem<TNode, TArc>(_path, _arcIndex, _bezierTime, _bezierLength);

      // pathLength becomes the distance already travelled on this arc in path direction; for
      // example, an arc of length 10 that is reversed, with _bezierLength 3, gives 7.
      if (_path.IsReversed(arcIndex))
        pathLength = arc.Length - pathLength;

      float targetLength = pathLength + length;
      float arcStartLength;

      // negative length requested
      if (length < 0)
      {
        // In this branch arcStartLength holds the path distance of the current arc's end, so the
        // loop steps back while that arc's start still lies beyond the target.
        arcStartLength = arc.Length;

        while (arcStartLength - arc.Length > targetLength)
        {
          if (arcIndex == 0)
            return;

          var beginArcLength = arcStartLength - arc.Length;

          arcStartLength = beginArcLength;
          arc = _path.Arcs[--arcIndex];
        }

        if (_path.IsReversed(arcIndex))
          arcStartLength -= targetLength;
        else
          arcStartLength = arc.Length - (arcStartLength - targetLength);
      }
      else
      {
        arcStartLength = 0;

        // Here arcStartLength is the path distance of the current arc's start. For example, an arc
        // of 10 with pathLength 4 and length 9 gives a target of 13, so the loop moves to the next
        // arc with arcStartLength 10 and an offset of 3, or 8 - 3 = 5 if that arc (length 8) is
        // reversed.
        while (arcStartLength + arc.Length < targetLength)
        {
          if (arcIndex == _path.Arcs.Count - 1)
            return;

          var nextArcLength = arcStartLength + arc.Length;

          arcStartLength = nextArcLength;
          arc = _path.Arcs[++arcIndex];
        }

        if (_path.IsReversed(arcIndex))
          arcStartLength = arc.Length - (targetLength - arcStartLength);
        else
          arcStartLength = targetLength - arcStartLength;
      }

      // assign new item
      var arcLengths = new ArcLengths(arc.GetBezier(), 100);
      // The distance is clamped to the curve length sampled at 100 points before GetLinearTime
      // converts it into a Bezier time, and the clamped value is stored as the new length.
      arcStartLength = Mathf.Clamp(arcStartLength, 0, arcLengths.Length);
      item._arcIndex = arcIndex;
      item._bezierTime = arcLengths.GetLinearTime(arcStartLength);
      item._bezierLength = arcStartLength;
    }

    /// <summary>
    /// Get the length left on this arc according to its reversion
    /// </summary>
    /// <param name="reverse"></param>
    /// <returns></returns>
    public float GetBezierLength(bool reverse)
    {
      // With reverse true the result is the distance still ahead on the arc in path direction;
      // with false it is the distance already covered from the arc's start in path direction.
      reverse ^= _path.IsReversed(_arcIndex);

      return reverse
        ? _path.Arcs[_arcIndex].Length - _bezierLength
        : _bezierLength;
    }

    /// <summary>
    /// Compute the distance curvilinear distance between this path item and another
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public float ComputeDistance(PathItem<TNode, TArc> item)
    {
      PathItem<TNode, TArc> pathItem1;
      PathItem<TNode, TArc> pathItem2;

      // Both items must belong to the same path, since only this item's path supplies the lengths
      // of the arcs between them.
      if (item._arcIndex > _arcIndex)
      {
        pathItem1 = this;
        pathItem2 = item;
      }
      else if (item._arcIndex < _arcIndex)
      {
        pathItem1 = item;
        pathItem2 = this;
      }
      else
      {
        return Mathf.Abs(item._bezierLength - _bezierLength);
      }

      float dist = 0;

      // first, add all "full" arc distance between the two path item
      for (var k = pathItem1._arcIndex + 1; k < pathItem2._arcIndex; ++k)
        dist += _path.Arcs[k].Length;

      // then add the "partial" arc distance according to the reversion and _bezierTime
      dist += pathItem1.GetBezierLength(true);
      // The earlier item contributes what remains of its arc, and the later one contributes what
      // lies before it on its arc.
      dist += pathItem2.GetBezierLength(false);

      return dist;
    }

    public bool IsValid()
    {
      return _arcIndex > -1;
    }

    private void OnPathExpanded(TArc addedArc, int index)
    {
      // An arc inserted at or before this item's index shifts its arc one slot later, so the index
      // follows it.
      if (index <= _arcIndex)
        _arcIndex++;
    }

    private Path<TNode, TArc> _path;
    private int _arcIndex;
    private float _bezierTime;
    private float _bezierLength;
  }
}
