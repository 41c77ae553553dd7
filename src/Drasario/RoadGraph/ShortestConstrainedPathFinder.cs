/*
 * Shortest path search with a changeable set of arcs forbidden in one or both directions.
 * AddForbiddenArcs merges entries into the set, RemoveForbiddenArcs subtracts them, and the set is
 * null whenever empty. During the search an arc traversed in a forbidden direction costs infinity,
 * and a start arc forbidden one way forces the start in the other direction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
  public class
    ShortestConstrainedPathFinder<TNode, TArc> : ShortestPathFinder<TNode, TArc>
    where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
  {
    public ShortestConstrainedPathFinder(
      Graph<TNode, TArc> graph,
      Dictionary<TArc, ArcForbiddenDirection> forbiddenArcs = null) : base(graph)
    {
      _arcDirection = ArcForbiddenDirection.Both;

      if (forbiddenArcs != null)
        _forbiddenArcs = new Dictionary<TArc, ArcForbiddenDirection>(forbiddenArcs);
    }

    public void AddForbiddenArcs(Dictionary<TArc, ArcForbiddenDirection> forbiddenArcs)
    {
      if (forbiddenArcs != null)
      {
        foreach (var pair in forbiddenArcs)
          AddForbiddenArc(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// Remove the arcs from our forbidden arcs collection except the shared ones
    /// </summary>
    /// <param name="forbiddenArcs"></param>
    public void RemoveForbiddenArcs(Dictionary<TArc, ArcForbiddenDirection> forbiddenArcs)
    {
      if (forbiddenArcs != null)
      {
        if (_forbiddenArcs == null)
          return;

        foreach (var pair in forbiddenArcs)
          RemoveForbiddenArc(pair.Key, pair.Value);

        // Dropping the emptied dictionary lets the null checks in the cost and start hooks skip
        // the lookup.
        if (_forbiddenArcs.Count == 0)
          _forbiddenArcs = null;
      }
    }

    protected override StartingArcForcedDirection GetStartLocationForcedDirection(SplineLocation startLocation)
    {
      var arc = Graph.Arcs[startLocation.ArcIndex];

      // An entry of Both falls to the default case and forces no start direction.
      if (_forbiddenArcs != null && _forbiddenArcs.TryGetValue(arc, out _arcDirection))
      {
        switch (_arcDirection)
        {
          case ArcForbiddenDirection.Regular:
            return StartingArcForcedDirection.Forced_Reverse;
          case ArcForbiddenDirection.Reversed:
            return StartingArcForcedDirection.Forced_Regular;
          default:
            return StartingArcForcedDirection.None;
        }
      }

      return base.GetStartLocationForcedDirection(startLocation);
    }

    protected override float ArcOverheadCost(TArc arc)
    {
      if (_forbiddenArcs != null && _forbiddenArcs.TryGetValue(arc, out _arcDirection))
      {
        // The comparison blocks unreversed traversal for Regular and reversed traversal for
        // Reversed.
        if ((_arcDirection == ArcForbiddenDirection.Both) ||
            Visitor.IsReversedArc(arc) != (_arcDirection == ArcForbiddenDirection.Regular))
          return Mathf.Infinity;
      }

      return base.ArcOverheadCost(arc);
    }

    private void AddForbiddenArc(TArc arc, ArcForbiddenDirection forbiddenDirection)
    {
      ArcForbiddenDirection arcForbiddenDirection;

      if (_forbiddenArcs != null && _forbiddenArcs.TryGetValue(arc, out arcForbiddenDirection))
      {
        // Merge rule: an existing Both absorbs anything and an identical direction changes
        // nothing. Any other combination, such as Regular plus Reversed or Regular plus Both,
        // becomes Both.
        if (arcForbiddenDirection != ArcForbiddenDirection.Both &&
            (forbiddenDirection == ArcForbiddenDirection.Both ||
             forbiddenDirection != arcForbiddenDirection))
          _forbiddenArcs[arc] = ArcForbiddenDirection.Both;
      }
      else
      {
        if (_forbiddenArcs == null)
          _forbiddenArcs = new Dictionary<TArc, ArcForbiddenDirection>();

        _forbiddenArcs.Add(arc, forbiddenDirection);
      }
    }

    private void RemoveForbiddenArc(TArc arc, ArcForbiddenDirection forbiddenDirection)
    {
      ArcForbiddenDirection arcForbiddenDirection;

      if (_forbiddenArcs.TryGetValue(arc, out arcForbiddenDirection))
      {
        // Removal rule: an exact match deletes the entry, and removing one direction from Both
        // leaves the other (Both minus Regular leaves Reversed). Removing Both or the opposite
        // direction from a single-direction entry leaves it unchanged.
        if (arcForbiddenDirection == forbiddenDirection)
          _forbiddenArcs.Remove(arc);
        else if (arcForbiddenDirection == ArcForbiddenDirection.Both)
        {
          _forbiddenArcs[arc] = (forbiddenDirection == ArcForbiddenDirection.Regular)
            ? ArcForbiddenDirection.Reversed
            : ArcForbiddenDirection.Regular;
        }
      }
    }

    private Dictionary<TArc, ArcForbiddenDirection> _forbiddenArcs;
    /// <summary>
    /// Scratch target for TryGetValue shared by the overrides; its value only matters right after a
    /// successful lookup.
    /// </summary>
    private ArcForbiddenDirection _arcDirection;
  }
}
