/*
 * Plain data for a turn along a path: the path items bounding it, its length and its angle in
 * degrees.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
  public class SplineGraphTurn<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    public SplineGraphTurn()
    {
    }

    public SplineGraphTurn(PathItem<TNode, TArc> firstItem, PathItem<TNode, TArc> lastItem, float length,
      float angleInDeg)
    {
      FirstItem = firstItem;
      LastItem = lastItem;
      Length = length;
      AngleInDeg = angleInDeg;
    }

    public float AngleInDeg;
    public float Length;

    public PathItem<TNode, TArc> FirstItem;
    public PathItem<TNode, TArc> LastItem;

    /// <summary>
    /// Neither constructor sets these lists, so they stay null until assigned.
    /// </summary>
    public List<Vector3> DebugPositions1;
    public List<Vector3> DebugPositions2;
  }
}
