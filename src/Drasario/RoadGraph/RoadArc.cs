/*
 * Spline arc whose enabled, visible, deformable and anchor states come from an optional parent
 * container; with no parent it counts as enabled, visible and deformable but not an anchor. Road
 * geometry at a point is found by linearly interpolating the source and target nodes' roll angle
 * and widths at a Bezier time. The point is then offset sideways from the curve, in a frame built
 * from the tangent. Invalidation reaches the parent after the base arc's, and the parent's pivot
 * replaces the arc's own when a parent is set.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadArc<TNode, TArc> : SplineArc<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        /// <summary>
        /// May be null; every state getter below treats null as an arc with no parent.
        /// </summary>
        [DtdSerializeField]
        private IParentContainer _parent;

        internal IParentContainer Parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        [HideInInspector]
        public override bool Enabled
        {
            get { return _parent == null || _parent.Enabled; }
        }

        [HideInInspector]
        public override bool Visible
        {
            // The parent must be both deformable and enabled, so a disabled or non-deformable
            // parent hides the arc.
            get { return _parent == null || (_parent.Deformable && _parent.Enabled); }
        }

        [HideInInspector]
        public override bool SlopeLocked
        {
            // Never slope-locked, whatever the parent.
            get { return false; }
        }

        [HideInInspector]
        public override bool Deformable
        {
            get { return _parent == null || _parent.Deformable; }
        }

        [HideInInspector]
        public override bool Anchor {
            get
            {
                if (_parent == null)
                {
                    return false;
                }
                return _parent.Anchor;
            }
        }

        public RoadArc(TNode sourceNode, TNode targetNode, IParentContainer parent)
            : base(sourceNode, targetNode)
        {
            _parent = parent;
        }

        /// <summary>
        /// Gives null when there is no parent or when it is not a T, because of the as cast.
        /// </summary>
        public T GetParent<T>() where T : class, IParentContainer
        {
            return _parent as T;
        }

        public void SetParent<T>(T parent) where T : class, IParentContainer
        {
            _parent = parent;
        }

        /// <summary>
        /// Base invalidation runs first, then the parent is invalidated too, so a change to the arc
        /// also marks its parent.
        /// </summary>
        public override void Invalidate()
        {
            base.Invalidate();

            if (Parent != null)
            {
                Parent.Invalidate();
            }
        }

        /// <summary>
        /// time is the arc's Bezier parameter; Mathf.Lerp clamps it to 0..1. For example, roll 0 at
        /// the source and 0.4 at the target gives 0.2 at time 0.5.
        /// </summary>
        public float GetRollAngle(float time)
        {
            return Mathf.Lerp(SourceNode.RollAngle, TargetNode.RollAngle, time);
        }

        public float GetLeftRoadAbsoluteWidth(float time)
        {
            return Mathf.Lerp(SourceNode.LeftRoadAbsoluteWidth, TargetNode.LeftRoadAbsoluteWidth, time);
        }

        public float GetRightRoadAbsoluteWidth(float time)
        {
            return Mathf.Lerp(SourceNode.RightRoadAbsoluteWidth, TargetNode.RightRoadAbsoluteWidth, time);
        }

        /// <summary>
        /// The left edge uses a negative lateral distance and the right edge a positive one, so
        /// left lies on the -x side of the curve's local frame.
        /// </summary>
        public Vector3 GetLeftPosition(float time)
        {
            return GetLateralPosition(time, -GetLeftRoadAbsoluteWidth(time));
        }

        public Vector3 GetRightPosition(float time)
        {
            return GetLateralPosition(time, GetRightRoadAbsoluteWidth(time));
		}

        public float GetLeftRoadSideAbsoluteWidth(float time)
        {
            return Mathf.Lerp(SourceNode.LeftRoadSideAbsoluteWidth, TargetNode.LeftRoadSideAbsoluteWidth, time);
        }

        public float GetRightRoadSideAbsoluteWidth(float time)
        {
            return Mathf.Lerp(SourceNode.RightRoadSideAbsoluteWidth, TargetNode.RightRoadSideAbsoluteWidth, time);
        }

        /// <summary>
        /// The outer road-side edge sits at road width plus side width: left road 5 and side 4 give
        /// a distance of -9.
        /// </summary>
        public Vector3 GetRoadSideLeftPosition(float time)
        {
            return GetLateralPosition(time, -GetLeftRoadAbsoluteWidth(time) - GetLeftRoadSideAbsoluteWidth(time));
        }

        public Vector3 GetRoadSideRightPosition(float time)
        {
            return GetLateralPosition(time, GetRightRoadAbsoluteWidth(time) + GetRightRoadSideAbsoluteWidth(time));
        }

        /// <summary>
        /// Turns the distance into a local offset on the x axis rotated by the roll angle in
        /// radians. Roll 0 with distance 3 gives (3,0,0), and roll π/2 gives (0,3,0). That offset
        /// is mapped through the matrix SetLookAt builds from the normalized tangent and the Bezier
        /// position.
        /// </summary>
        public Vector3 GetLateralPosition(float time, float distance)
        {
            float rollAngle = GetRollAngle(time);

            Vector3 localPosition = Vector3.zero;
            localPosition.x += Mathf.Cos(rollAngle) * distance;
            localPosition.y += Mathf.Sin(rollAngle) * distance;

            CubicBezier bezier = GetBezier();
            Vector3 tangent = bezier.GetTangent(time);
            Vector3 position = bezier.GetPosition(time);
            Matrix4x4 transform = Matrix4x4.identity;
            transform.SetLookAt(tangent.normalized, position);

            return transform.MultiplyPoint(localPosition);
        }

        /// <summary>
        /// The center is the midpoint of the two edges, so unequal left and right widths move it
        /// off the curve. The x scale is the full edge-to-edge width. The rotation looks along the
        /// tangent and then rolls about it by the roll angle converted to degrees.
        /// </summary>
        public Matrix4x4 GetTransformRoadCenter(float time)
        {
            Vector3 left = GetLeftPosition(time);
            Vector3 right = GetRightPosition(time);
            Vector3 position = (left + right) * 0.5f;

            CubicBezier bezier = GetBezier();
            Vector3 tangent = bezier.GetTangent(time);
            Vector3 scale = new Vector3(Vector3.Distance(left, right), 1f, 1f);
            float rollAngle = GetRollAngle(time);
            Quaternion rotation = Quaternion.LookRotation(tangent.normalized);
            rotation *= Quaternion.Euler(0f, 0f, rollAngle * Mathf.Rad2Deg);

            return Matrix4x4.TRS(position, rotation, scale);
        }

        /// <summary>
        /// Gives edges and road-side widths in the arc's own direction; a caller walking the arc
        /// backwards swaps the left and right outs.
        /// </summary>
        public void GetWidthData(float time,
                                 out Vector3 leftPosition,
                                 out float leftRoadSideWidth,
                                 out Vector3 rightPosition,
                                 out float rightRoadSideWidth)
        {
            leftPosition = GetLeftPosition(time);
            leftRoadSideWidth = GetLeftRoadSideAbsoluteWidth(time);
            rightPosition = GetRightPosition(time);
            rightRoadSideWidth = GetRightRoadSideAbsoluteWidth(time);
        }
        /// <summary>
        /// When a parent exists its pivot replaces the arc's own.
        /// </summary>
        public override Vector3 GetPivotPosition()
        {
            Vector3 pivotPosition = base.GetPivotPosition();
            if (Parent != null)
            {
                pivotPosition = Parent.GetPivotPosition();
            }

            return pivotPosition;
        }
    }
}
