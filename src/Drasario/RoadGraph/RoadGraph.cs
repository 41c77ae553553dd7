/*
 * Spline graph restricted to road node and road arc types, adding no members.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadGraph<TNode, TArc> : SplineGraph<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc> {
    }
}
