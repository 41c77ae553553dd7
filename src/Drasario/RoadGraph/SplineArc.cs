using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Arc handling cubic B-spline.
    /// </summary>
    /// <typeparam name="TNode">Spline node type.</typeparam>
    /// <typeparam name="TArc">Spline arc type.</typeparam>
    public class SplineArc<TNode, TArc> : Arc<TNode, TArc> 
        where TNode : SplineNode<TNode, TArc>
        where TArc : SplineArc<TNode, TArc>
    {
        #region Private fields

        /// <summary>
        /// Raw tangent vectors are read but never written; they only feed the version 2 upgrade in
        /// SplineGraph.
        /// </summary>
        [DtdSerializeField, DtdDontWrite]
        internal Vector3 _tangentIn;

        [DtdSerializeField, DtdDontWrite]
        internal Vector3 _tangentOut;
        
        /// <summary>
        /// Signed lengths: each tangent is the end node forward times this value, so the sign gives
        /// its direction relative to that forward.
        /// </summary>
        [DtdSerializeField]
        internal float _tangentInLength;

        [DtdSerializeField]
        internal float _tangentOutLength;

        private bool _computedLength;
        private float _length;

        #endregion

        public SplineArc(TNode sourceNode, TNode targetNode) : base(sourceNode, targetNode)
        {
            // Defaults +1 and -1: the in tangent runs along the source forward, the out tangent
            // against the target forward, so with aligned forwards the curve leaves the source and
            // enters the target.
            _tangentInLength = +1f;
            _tangentOutLength = -1f;
        }

        public override void CopyDataFrom(TArc arc)
        {
            base.CopyDataFrom(arc);

            _tangentInLength = arc._tangentInLength;
            _tangentOutLength = arc._tangentOutLength;
        }

        #region Properties

        /// <summary>
        /// Parent graph.
        /// </summary>
        [HideInInspector]
        public new SplineGraph<TNode, TArc> Graph
        {
            get { return (SplineGraph<TNode, TArc>) base.Graph; }
        }

        /// <summary>
        /// Input tangent.
        /// </summary>
        public Vector3 TangentIn
        {
            get { return SourceNode.Forward * _tangentInLength; }
            set { SetTangentIn(value, true); }
        }

        /// <summary>
        /// Output tangent.
        /// </summary>
        public Vector3 TangentOut
        {
            get { return TargetNode.Forward * _tangentOutLength; }
            set { SetTangentOut(value, true); }
        }

        /// <summary>
        /// Input tangent length.
        /// </summary>
        public float TangentInLength
        {
            get { return _tangentInLength; }
            // Setting a length changes the curve, so the cached length is dropped.
            set { _tangentInLength = value; Invalidate(); }
        }

        /// <summary>
        /// Output tangent length.
        /// </summary>
        public float TangentOutLength
        {
            get { return _tangentOutLength; }
            set { _tangentOutLength = value; Invalidate(); }
        }

        /// <summary>
        /// Is this arc must be rendered in user view mode.
        /// </summary>
        [HideInInspector]
        public virtual bool Visible
        {
            get { return true; }
        }

        /// <summary>
        /// Is this arc enabled.
        /// </summary>
        [HideInInspector]
        public virtual bool Enabled
        {
            get { return true; }
        }

        /// <summary>
        /// Is this arc position is locked on Y component with Up direction.
        /// </summary>
        [HideInInspector]
        public virtual bool SlopeLocked
        {
            get { return false; }
        }

        /// <summary>
        /// Is this arc deformable.
        /// </summary>
        [HideInInspector]
        public virtual bool Deformable
        {
            get { return true; }
        }

        /// <summary>
        /// Is this arc anchored.
        /// </summary>
        [HideInInspector]
        public virtual bool Anchor
        {
            get { return false; }
        }

        [HideInInspector]
        public virtual float DefaultLength
        {
            get { return 64; }
        }

        [HideInInspector]
        public float Length
        {
            get
            {
                if (!_computedLength)
                {
                    // Length is sampled from 50 points of the bezier and kept until Invalidate is
                    // called.
                    _length = GetBezier().ComputeLength(50);
                    _computedLength = true;
                }

                return _length;
            }
        }

        #endregion

        #region Tangent management

        /// <summary>
        /// Set the specified tangent to a new value.
        /// </summary>
        public void SetTangent(Vector3 tangent, bool tangentIn, bool update = false)
        {
            if (tangentIn)
                SetTangentIn(tangent, update);
            else
                SetTangentOut(tangent, update);
        }

        /// <summary>
        /// Find the specified tangent.
        /// </summary>
        public Vector3 GetTangent(bool tangentIn)
        {
            return !tangentIn ? TangentOut : TangentIn;
        }

        /// <summary>
        /// Find the specified tangent length.
        /// </summary>
        public float GetTangentLength(bool tangentIn)
        {
            return !tangentIn ? _tangentOutLength : _tangentInLength;
        }

        /// <summary>
        /// Get the end node.
        /// </summary>
        public TNode GetNode(bool sourceNode)
        {
            return !sourceNode ? TargetNode : SourceNode;
        }

        /// <summary>
        /// Get node position.
        /// </summary>
        public Vector3 GetPosition(bool sourceNode)
        {
            return !sourceNode ? TargetNode.Position : SourceNode.Position;
        }

        /// <summary>
        /// Get the node matrix.
        /// </summary>
        public Matrix4x4 GetMatrix(bool sourceNode, bool reverseForward = false)
        {
            return !sourceNode ? TargetNode.GetMatrix(reverseForward) : SourceNode.GetMatrix(reverseForward);
        }

        /// <summary>
        /// Indicate if the specified tangent is reversed. Target node point outside the node.
        /// </summary>
        public bool IsTangentReversed(bool sourceNode)
        {
            // A source tangent is reversed when its length is negative; a target tangent is
            // reversed when its length is positive, the mirror of the default -1.
            return !sourceNode ? _tangentOutLength > 0 : _tangentInLength < 0;
        }

        /// <summary>
        /// Indicate if the specified tangent is forwarded. Target node point inside the node.
        /// </summary>
        public bool IsTangentForwarded(bool sourceNode)
        {
            // Forwarded and reversed match on the target side; on the source side a zero length
            // counts as neither.
            return !sourceNode ? _tangentOutLength > 0 : _tangentInLength > 0;
        }

        /// <summary>
        /// Indicate if the specified tangent is backwarded. Literally, the backward tangent are not the loppsed out of forward tangent.
        /// </summary>
        public bool IsTangentBackwarded(bool sourceNode)
        {
            // The plain negation makes a zero length count as backwarded.
            return !IsTangentForwarded(sourceNode);
        }

        /// <summary>
        /// Find the direction inside the specified node.
        /// </summary>
        public Vector3 GetInwardDirection(bool sourceNode)
        {
            Vector3 mid = (TargetNode.Position + SourceNode.Position) * 0.5f;

            return (sourceNode ? mid - SourceNode.Position : mid - TargetNode.Position).normalized;
        }

        /// <summary>
        /// Set a new value for input tangent.
        /// </summary>
        /// <param name="tangentIn">The input tangent to set.</param>
        /// <param name="update">Must the bezier must be recomputed and which node forward must be computed.</param>
        public void SetTangentIn(Vector3 tangentIn, bool update = false)
        {
            // Flattening only happens with update, so direct sets on slope locked nodes keep their
            // Y.
            if (update && SourceNode.SlopeLocked)
                tangentIn.y = 0;

            // The sign keeps the node forward on its current side: a tangent pointing away from
            // the forward gets a negative length rather than turning the node round.
            float sign = Mathf.Sign(SourceNode.Forward.DotProduct(tangentIn.normalized));

            _tangentInLength = tangentIn.magnitude * sign;
            // Forward becomes the tangent direction times the sign, so all other arcs on this node
            // see their tangents turn as well.
            SourceNode.SetForward(tangentIn.normalized * sign, update);

            Invalidate();
        }

        /// <summary>
        /// Set a new value for output tangent.
        /// </summary>
        /// <param name="tangentOut">The output tangent to set.</param>
        /// <param name="update">Must the bezier must be recomputed and which node forward must be computed.</param>
        public void SetTangentOut(Vector3 tangentOut, bool update = false)
        {
            if (update && TargetNode.SlopeLocked)
                tangentOut.y = 0;

            // Same sign rule as the in tangent, measured against the target forward.
            float sign = Mathf.Sign(TargetNode.Forward.DotProduct(tangentOut.normalized));

            _tangentOutLength = tangentOut.magnitude * sign;
            TargetNode.SetForward(tangentOut.normalized * sign, update);

            Invalidate();
        }

        /// <summary>
        /// Get the cubic bezier curve of this arc.
        /// </summary>
        public CubicBezier GetBezier()
        {
            // Control points sit at each end plus its tangent, giving a cubic bezier through both
            // node positions.
            Vector3 tangentIn = SourceNode.Position + TangentIn;
            Vector3 tangentOut = TargetNode.Position + TangentOut;

            return new CubicBezier(SourceNode.Position, tangentIn, tangentOut, TargetNode.Position);
        }

        /// <summary>
        /// Restore the tangents to their defaut value.
        /// </summary>
        public void SetDefaultTangents()
        {
            float length = (TargetNode.Position - SourceNode.Position).magnitude;

            // Ends closer than 1% of DefaultLength use DefaultLength instead, so stacked nodes
            // still get visible tangents; 64 gives a 0.64 limit.
            length = length <= DefaultLength * 0.01f ? DefaultLength : length;
            // One third of the span is the usual bezier handle length; for ends 30 apart each
            // length becomes 10.
            length /= 3;

            // Only the size changes; each length keeps its sign, so directions are kept.
            _tangentInLength = length * Mathf.Sign(_tangentInLength);
            _tangentOutLength = length * Mathf.Sign(_tangentOutLength);

            Invalidate();
        }

        /// <summary>
        /// Update the tangents to conserve the directional mark.
        /// </summary>
        public bool TryUpdateTangents(bool sourceNode)
        {
            TNode node = sourceNode ? SourceNode : TargetNode;

            // Only a node joining exactly two arcs is smoothed; otherwise nothing changes and
            // false is returned.
            if (node.Arcs.Count != 2)
                return false;

            TArc otherArc = node.GetNextArc(This);

            // When the other arc ends here, its out tangent meets this arc's in tangent.
            if (otherArc.TargetNode == node)
            {
                Vector3 tangentIn = This.TangentIn;
                Vector3 tangentOut = otherArc.TangentOut;

                float tangentInLength = tangentIn.magnitude;
                float tangentOutLength = tangentOut.magnitude;

                // Both tangents become one shared line, the difference of their unit vectors, so
                // the curve passes smoothly; opposite unit vectors give the same line, equal ones
                // give zero.
                tangentIn = (tangentIn.normalized - tangentOut.normalized).normalized;

                SetTangentIn(tangentIn * tangentInLength);
                // The other tangent gets the opposite direction, and each keeps its old length.
                otherArc.SetTangentOut(-tangentIn * tangentOutLength);

                otherArc.Invalidate();
            }
            else
            {
                Vector3 tangentIn = otherArc.TangentIn;
                Vector3 tangentOut = This.TangentOut;

                float tangentInLength = tangentIn.magnitude;
                float tangentOutLength = tangentOut.magnitude;

                tangentIn = (tangentIn.normalized - tangentOut.normalized).normalized;

                otherArc.SetTangentIn(tangentIn * tangentInLength);
                SetTangentOut(-tangentIn * tangentOutLength);

                otherArc.Invalidate();
            }

            return true;
        }

        public override void Reverse()
        {
            base.Reverse();

            // The base reverse swaps the ends, so the two lengths swap to stay with their nodes.
            float tangentInLength = _tangentInLength;
            _tangentInLength = _tangentOutLength;
            _tangentOutLength = tangentInLength;
        }

        public virtual Vector3 GetPivotPosition()
        {
            return (SourceNode.Position + TargetNode.Position) * 0.5f;
        }

        /// <summary>
        /// Invalidate the cached length of this arc.
        /// </summary>
        public virtual void Invalidate()
        {
            _computedLength = false;
        }

        /// <summary>
        /// Reverse the specified tangent.
        /// </summary>
        /// <param name="tangentIn">Indicate which tangent to reverse.</param>
        public void ReverseTangent(bool tangentIn)
        {
            if (tangentIn)
            {
                _tangentInLength = -_tangentInLength;
                Invalidate();
            }
            else
            {
                _tangentOutLength = -_tangentOutLength;
                Invalidate();
            }
        }

        /// <summary>
        /// Reverse input tangent.
        /// </summary>
        [ShowMethod(true)]
        public void ReverseTangentIn()
        {
            ReverseTangent(true);
        }

        /// <summary>
        /// Reverse output tangent.
        /// </summary>
        [ShowMethod(true)]
        public void ReverseTangentOut()
        {
            ReverseTangent(false);
        }

        #endregion
    }
}
