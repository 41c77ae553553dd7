/*
 * Shortest loop search that honours per-arc forbidden travel directions, which are copied at
 * construction. An arc entered against its rule costs infinity, and a looping arc listed there is
 * looped in the direction it allows.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
  public class
    ShortestConstrainedLoopFinder<TNode, TArc> : ShortestLoopFinder<TNode, TArc> where TNode : SplineNode<TNode, TArc>
    where TArc : SplineArc<TNode, TArc>
  {
    public ShortestConstrainedLoopFinder(Graph<TNode, TArc> graph,
      Dictionary<TArc, ArcForbiddenDirection> forbiddenArcs) : base(graph)
    {
      _arcDirection = ArcForbiddenDirection.Both;

      if (forbiddenArcs != null)
        _forbiddenArcs = new Dictionary<TArc, ArcForbiddenDirection>(forbiddenArcs);
    }

    protected override bool IsLoopReversed(TArc loopingArc)
    {
      // TryGetValue overwrites the shared _arcDirection. A listed looping arc is looped reversed
      // unless Reversed is its forbidden direction.
      if (_forbiddenArcs != null && _forbiddenArcs.TryGetValue(loopingArc, out _arcDirection))
      {
        if (_arcDirection == ArcForbiddenDirection.Reversed)
          return false;

        return true;
      }

      return base.IsLoopReversed(loopingArc);
    }

    protected override float ArcOverheadCost(TArc arc)
    {
      if (_forbiddenArcs != null && _forbiddenArcs.TryGetValue(arc, out _arcDirection))
      {
        // Regular blocks the arc only when the visitor traverses it unreversed, Reversed blocks
        // only reversed traversal, and Both always blocks it.
        if ((_arcDirection == ArcForbiddenDirection.Both) ||
            Visitor.IsReversedArc(arc) != (_arcDirection == ArcForbiddenDirection.Regular))
          return Mathf.Infinity;
      }

      return base.ArcOverheadCost(arc);
    }

    private Dictionary<TArc, ArcForbiddenDirection> _forbiddenArcs;
    private ArcForbiddenDirection _arcDirection;
  }
}
