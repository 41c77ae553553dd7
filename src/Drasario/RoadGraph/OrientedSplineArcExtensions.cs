/*
 * Gives an oriented spline arc its curve and local frame. GetBezier rebuilds the cubic Bezier with
 * its control points swapped when the arc is reversed, and every other method derives position,
 * forward, right, up or a transform matrix from that curve at parameter `time`. The frame uses
 * world up for right and up, so the arc's roll plays no part here.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public static class OrientedSplineArcExtensions
    {
        public static CubicBezier GetBezier<TNode, TArc>(this OrientedArc<TNode, TArc> arc) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            // Reverse order if orientedArc is reversed
            if (arc.IsReversed)
            {
                // Control points are the oriented start position plus TangentOut and the oriented
                // end position plus TangentIn, so the curve runs from the oriented source to the
                // oriented target.
                Vector3 tangentOut = arc.SourceNode.Position + arc.Arc.TangentOut;
                Vector3 tangentIn = arc.TargetNode.Position + arc.Arc.TangentIn;
                return new CubicBezier(arc.SourceNode.Position, tangentOut, tangentIn, arc.TargetNode.Position);
            }
            return arc.Arc.GetBezier();
        }

        /// <summary>
        /// Reversing swaps which stored tangent counts as incoming and which as outgoing.
        /// </summary>
        public static Vector3 GetTangentIn<TNode, TArc>(this OrientedArc<TNode, TArc> arc) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return (arc.IsReversed) ? arc.Arc.TangentOut : arc.Arc.TangentIn;  
        }

        public static Vector3 GetTangentOut<TNode, TArc>(this OrientedArc<TNode, TArc> arc) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return (arc.IsReversed) ? arc.Arc.TangentIn : arc.Arc.TangentOut;
        }

        public static Vector3 GetPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return GetBezier<TNode, TArc>(arc).GetPosition(time);
        }

        public static Vector3 GetForward<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return GetBezier<TNode, TArc>(arc).GetTangent(time).normalized;
        }
        /// <summary>
        /// Right is horizontal because it is crossed with world up. If forward is vertical the
        /// cross is zero, and Unity's normalized returns the zero vector.
        /// </summary>
        public static Vector3 GetRight<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return Vector3.Cross(Vector3.up, arc.GetForward<TNode, TArc>(time)).normalized;
        }

        /// <summary>
        /// Forward and right are perpendicular unit vectors, so their cross product is already unit
        /// length and needs no normalizing.
        /// </summary>
        public static Vector3 GetUp<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            return Vector3.Cross(arc.GetForward<TNode, TArc>(time), arc.GetRight<TNode, TArc>(time));
        }

        /// <summary>
        /// Position and orientation come from the same `time`, with unit scale.
        /// </summary>
        public static Matrix4x4 GetMatrix<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
        {
            Quaternion rotation = Quaternion.LookRotation(arc.GetForward<TNode, TArc>(time), arc.GetUp<TNode, TArc>(time));
            return Matrix4x4.TRS(arc.GetPosition<TNode, TArc>(time), rotation, Vector3.one);
        }
    }
}
