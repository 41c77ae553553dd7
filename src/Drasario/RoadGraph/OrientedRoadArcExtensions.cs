/*
 * Computes road geometry along an oriented arc. Roll angle and left and right widths are
 * interpolated linearly between the oriented source and target nodes. Left and right are swapped,
 * and roll negated, when the arc is reversed. GetLateralPosition then turns a signed sideways
 * distance into a world point using the roll angle and the arc's Bezier curve from
 * OrientedSplineArcExtensions. Mathf.Lerp clamps `time` to 0..1, so the widths and roll never go
 * past the node values.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public static class OrientedRoadArcExtensions
    {
        public static float GetRollAngle<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            // SourceNode and TargetNode are already oriented, so only the sign still has to follow
            // the direction.
            float rollAngle = Mathf.Lerp(arc.SourceNode.RollAngle, arc.TargetNode.RollAngle, time);
            return (arc.IsReversed) ? -rollAngle : rollAngle;
        }

        /// <summary>
        /// Walking an arc backwards puts its stored right side on the left. Example: nodes with
        /// right widths 2 and 4, reversed, at time 0.5 give 3.
        /// </summary>
        public static float GetLeftRoadAbsoluteWidth<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return (arc.IsReversed) ? 
                Mathf.Lerp(arc.SourceNode.RightRoadAbsoluteWidth, arc.TargetNode.RightRoadAbsoluteWidth, time) :
                Mathf.Lerp(arc.SourceNode.LeftRoadAbsoluteWidth, arc.TargetNode.LeftRoadAbsoluteWidth, time);
        }

        public static float GetRightRoadAbsoluteWidth<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return (arc.IsReversed) ? 
                Mathf.Lerp(arc.SourceNode.LeftRoadAbsoluteWidth, arc.TargetNode.LeftRoadAbsoluteWidth, time) :
                Mathf.Lerp(arc.SourceNode.RightRoadAbsoluteWidth, arc.TargetNode.RightRoadAbsoluteWidth, time);
        }

        public static float GetLeftRoadSideAbsoluteWidth<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return (arc.IsReversed) ?
                Mathf.Lerp(arc.SourceNode.RightRoadSideAbsoluteWidth, arc.TargetNode.RightRoadSideAbsoluteWidth, time) :
                Mathf.Lerp(arc.SourceNode.LeftRoadSideAbsoluteWidth, arc.TargetNode.LeftRoadSideAbsoluteWidth, time);
        }

        public static float GetRightRoadSideAbsoluteWidth<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return (arc.IsReversed) ?
                Mathf.Lerp(arc.SourceNode.LeftRoadSideAbsoluteWidth, arc.TargetNode.LeftRoadSideAbsoluteWidth, time) :
                Mathf.Lerp(arc.SourceNode.RightRoadSideAbsoluteWidth, arc.TargetNode.RightRoadSideAbsoluteWidth, time);
        }

        /// <summary>
        /// Left offsets are negative distances and right offsets positive, in GetLateralPosition's
        /// local x axis.
        /// </summary>
        public static Vector3 GetLeftPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return arc.GetLateralPosition<TNode, TArc>(time, -arc.GetLeftRoadAbsoluteWidth<TNode, TArc>(time));
        }

        public static Vector3 GetRightPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return arc.GetLateralPosition<TNode, TArc>(time, arc.GetRightRoadAbsoluteWidth<TNode, TArc>(time));
        }

        /// <summary>
        /// The outer road-side edge lies beyond the road edge. Example: left width 3 and left side
        /// width 1 give distance -4.
        /// </summary>
        public static Vector3 GetRoadSideLeftPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return arc.GetLateralPosition<TNode, TArc>(time, -arc.GetLeftRoadAbsoluteWidth<TNode, TArc>(time) - arc.GetLeftRoadSideAbsoluteWidth<TNode, TArc>(time));
        }

        public static Vector3 GetRoadSideRightPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            return arc.GetLateralPosition<TNode, TArc>(time, arc.GetRightRoadAbsoluteWidth<TNode, TArc>(time) + arc.GetRightRoadSideAbsoluteWidth<TNode, TArc>(time));
        }

        /// <summary>
        /// Each output is computed separately, so the curve and roll are evaluated once per
        /// position call.
        /// </summary>
        public static void GetWidthData<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time, out Vector3 leftPosition, out float leftRoadSideWidth, out Vector3 rightPosition, out float rightRoadSideWidth) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            leftPosition = arc.GetLeftPosition<TNode, TArc>(time);
            leftRoadSideWidth = arc.GetLeftRoadSideAbsoluteWidth<TNode, TArc>(time);
            rightPosition = arc.GetRightPosition<TNode, TArc>(time);
            rightRoadSideWidth = arc.GetRightRoadSideAbsoluteWidth<TNode, TArc>(time);
        }

        /// <summary>
        /// Builds a local offset in the plane across the direction of travel. Example: angle 0 and
        /// distance -3 give (-3, 0, 0), and angle π/2 and distance 2 give about (0, 2, 0).
        /// Mathf.Cos and Mathf.Sin take radians, so roll angles are in radians.
        /// </summary>
        public static Vector3 GetLateralPosition<TNode, TArc>(this OrientedArc<TNode, TArc> arc, float time, float distance) where TNode : RoadNode<TNode, TArc> where TArc : RoadArc<TNode, TArc>
        {
            float angle = arc.GetRollAngle<TNode, TArc>(time);
            Vector3 lateralLocalPosition = Vector3.zero;
            lateralLocalPosition.x += Mathf.Cos(angle) * distance;
            lateralLocalPosition.y += Mathf.Sin(angle) * distance;

            // Transform local relative position into world position
            CubicBezier bezier = arc.GetBezier<TNode, TArc>();
            // The tangent is evaluated on the oriented curve, so forward follows the direction of
            // travel.
            Vector3 forward = bezier.GetTangent(time);
            Vector3 center = bezier.GetPosition(time);
            Matrix4x4 m = Matrix4x4.identity;
            Drasario.Common.Matrix4x4Extensions.SetLookAt(ref m, forward.normalized, center);
            return m.MultiplyPoint(lateralLocalPosition);
        }
    }
}
