using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Node controlling three dimensional spline.
    /// </summary>
    /// <typeparam name="TNode">Spline node type.</typeparam>
    /// <typeparam name="TArc">Spline arc type.</typeparam>
    public class SplineNode<TNode, TArc> : Node<TNode, TArc>
        where TNode : SplineNode<TNode, TArc>
        where TArc : SplineArc<TNode, TArc>
    {
        #region Private fields

        [DtdSerializeField]
        private Vector3 _position;

        [DtdSerializeField]
        internal Vector3 _forward;

        #endregion

        public SplineNode()
        {
            // Starting forward is +Z so Rotation and Matrix never call LookRotation on a zero
            // vector for a fresh node.
            _forward = Vector3.forward;
        }

        /// <summary>
        /// Copies only position and forward; tangent lengths live on the arcs and are copied by the
        /// arc.
        /// </summary>
        public override void CopyDataFrom(TNode node)
        {
            base.CopyDataFrom(node);

            _position = node._position;
            _forward = node._forward;
        }

        /// <summary>
        /// Every arc touching this node caches its length, so any change to position or forward
        /// must clear those caches.
        /// </summary>
        public void Invalidate()
        {
            for (int i = 0; i < Arcs.Count; i++)
                Arcs[i].Invalidate();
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
        /// World position.
        /// </summary>
        public Vector3 Position
        {
            get { return _position; }
            set { SetPosition(value, true); }
        }

        /// <summary>
        /// World rotation.
        /// </summary>
        public Quaternion Rotation
        {
            get { return Quaternion.LookRotation(_forward); }
            set { SetRotation(value, true); }
        }

        /// <summary>
        /// World forward.
        /// </summary>
        [HideInInspector]
        public Vector3 Forward
        {
            get { return _forward; }
            set { SetForward(value, true); }
        }

        /// <summary>
        /// World matrix.
        /// </summary>
        [HideInInspector]
        public Matrix4x4 Matrix
        {
            // Scale is always one; only position and forward define the node frame.
            get { return Matrix4x4.TRS(_position, Quaternion.LookRotation(_forward), Vector3.one); }
            set { SetMatrix(value, true); }
        }

        /// <summary>
        /// Is this node's position lock on Y component with Up direction.
        /// </summary>
        [HideInInspector]
        public bool SlopeLocked
        {
            // A node is slope locked if any one of its arcs is, so one locked arc flattens all
            // moves of the node.
            get
            {
                for (int i = 0; i < Arcs.Count; i++)
                {
                    if (Arcs[i].SlopeLocked)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Is this node contains at least one anchored arc.
        /// </summary>
        [HideInInspector]
        public bool Anchor
        {
            get
            {
                for (int i = 0; i < Arcs.Count; i++)
                {
                    if (Arcs[i].Anchor)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Is this node must be rendered in user view mode.
        /// </summary>
        [HideInInspector]
        public virtual bool Visible
        {
            get { return true; }
        }

        /// <summary>
        /// Find the first forwarding tangent to this node in arc collection.
        /// </summary>
        [HideInInspector]
        public TArc FirstForwardArc
        {
            get
            {
                for (int i = 0; i < Arcs.Count; i++)
                {
                    TArc arc = Arcs[i];

                    // The source flag picks the in tangent when this node is the arc's source, the
                    // out tangent otherwise.
                    if (arc.IsTangentForwarded(arc.SourceNode == this))
                        return arc;
                }

                return null;
            }
        }

        /// <summary>
        /// Find the first backwarding tangent to this node in arc collection.
        /// </summary>
        [HideInInspector]
        public TArc FirstBackwardArc
        {
            get
            {
                for (int i = 0; i < Arcs.Count; i++)
                {
                    TArc arc = Arcs[i];

                    if (arc.IsTangentBackwarded(arc.SourceNode == this))
                        return arc;
                }

                return null;
            }
        }

        /// <summary>
        /// Is the first arc tangent is reversed on this node.
        /// </summary>
        [HideInInspector]
        public bool FirstTangentReversed
        {
            get
            {
                // Uses only the first arc; a node with no arcs reports false for all three
                // first-tangent queries.
                TArc arc = Arcs.FirstOrDefault;

                if (arc == null)
                    return false;

                return arc.IsTangentReversed(This == arc.SourceNode);
            }
        }

        /// <summary>
        /// Is the first arc tangent is forwarded on this node.
        /// </summary>
        [HideInInspector]
        public bool FirstTangentForwarded
        {
            get
            {
                TArc arc = Arcs.FirstOrDefault;

                if (arc == null)
                    return false;

                return arc.IsTangentForwarded(arc.SourceNode == This);
            }
        }

        /// <summary>
        /// Is the first arc tangent is backwarded on this node.
        /// </summary>
        [HideInInspector]
        public bool FirstTangentBackwarded
        {
            get
            {
                TArc arc = Arcs.FirstOrDefault;

                if (arc == null)
                    return false;

                return arc.IsTangentBackwarded(arc.SourceNode == This);
            }
        }

        #endregion

        #region Node transformation

        /// <summary>
        /// Set the new node position.
        /// </summary>
        /// <param name="position">New node position.</param>
        /// <param name="update">Must update forward value based on new position.</param>
        public void SetPosition(Vector3 position, bool update = false)
        {
            // With update, the move goes through SetMatrix, so a derived Transform override sees
            // it; without it, only the field is written.
            if (update)
                SetMatrix(Matrix4x4.TRS(position, Quaternion.LookRotation(_forward), Vector3.one), true);
            else
                _position = position;

            Invalidate();
        }

        /// <summary>
        /// Set the new node forward.
        /// </summary>
        /// <param name="forward">New node forward.</param>
        /// <param name="update">Must update the rotation of the node and its matrix.</param>
        public void SetForward(Vector3 forward, bool update = false)
        {
            // Flattening happens before normalising, so a slope locked node keeps a horizontal
            // unit forward.
            forward.y = SlopeLocked ? 0 : forward.y;

            if (update)
                SetMatrix(Matrix4x4.TRS(_position, Quaternion.LookRotation(forward), Vector3.one), true);
            else
                _forward = forward.normalized;

            // If forward is (0,1,0) on a slope locked node, flattening gives a zero vector and the
            // stored forward is zero too.
            Invalidate();
        }

        /// <summary>
        /// Set the new node rotation.
        /// </summary>
        /// <param name="rotation">New node rotation.</param>
        /// <param name="update">Must update the node forward and its matrix.</param>
        public void SetRotation(Quaternion rotation, bool update = false)
        {
            // Roll is always removed because the node stores only a forward, which cannot hold
            // roll.
            Matrix4x4 matrix = Matrix4x4.TRS(_position, rotation, Vector3.one);

            // On slope locked nodes pitch is removed first so the derived forward stays
            // horizontal.
            if (SlopeLocked)
                MathTools.RemovePitchAngle(ref matrix);

            MathTools.RemoveRollAngle(ref matrix);

            if (update)
                SetMatrix(matrix, true);
            else
            {
                // Without update only forward changes; SetForward also clears arc length caches.
                SetForward(matrix.GetForward());
            }
        }

        /// <summary>
        /// Transform the node by the specified matrix.
        /// </summary>
        /// <param name="matrix">Transformation matrix.</param>
        /// <param name="update">Unused.</param>
        public virtual void Transform(Matrix4x4 matrix, bool update = false)
        {
            // The matrix is applied to the direction and the point separately; forward is not
            // renormalised, so a scaling matrix changes its length.
            _forward = matrix.MultiplyVector(_forward);
            // Y is zeroed after the transform so a rotation cannot tilt a slope locked node.
            _forward.y = SlopeLocked ? 0 : _forward.y;

            _position = matrix.MultiplyPoint(_position);

            Invalidate();
        }

        /// <summary>
        /// Get object matrix.
        /// </summary>
        public Matrix4x4 GetMatrix(bool reverseForward)
        {
            return Matrix4x4.TRS(_position, Quaternion.LookRotation(reverseForward ? -_forward : _forward), Vector3.one);
        }

        /// <summary>
        /// Set node transformation matrix.
        /// </summary>
        /// <param name="matrix">Transformation matrix.</param>
        /// <param name="update">Must apply the transformation.</param>
        public void SetMatrix(Matrix4x4 matrix, bool update = false)
        {
            // The delta matrix is target times inverse of current, so Transform turns the current
            // frame into the given one.
            Transform(matrix * Matrix.inverse, update);
        }

        #endregion

        #region Graph transformation

        /// <summary>
        /// Align the node upon the specified node.
        /// </summary>
        /// <param name="target">The node to align on.</param>
        public void AlignTo(TNode target)
        {
            // Walks the undirected graph from this node to learn whether the target is reachable.
            UndirectedDepthFirstSearch<TNode, TArc> search = new UndirectedDepthFirstSearch<TNode, TArc>();
            List<TNode> connectedNodes = new List<TNode>();
            bool connected = false;

            search.VisitNode += (TNode currentNode, VisitParameters parameters) =>
            {
                if (currentNode == target)
                {
                    connected = true;
                    // Reaching the target stops the search, so connectedNodes may hold only part
                    // of this side.
                    parameters.Stop(false);
                }
                else
                {
                    connectedNodes.Add(currentNode);
                }
            };

            search.Visit(This);

            // The frame of this node is mapped onto the target frame, one of them flipped so the
            // two ends face each other when joined.
            Matrix4x4 matrix = target.GetMatrix(!target.FirstTangentForwarded) * GetMatrix(FirstTangentForwarded).inverse;

            // When the two nodes are in separate pieces, the whole visited piece is moved so its
            // shape is kept; when they share a piece only this node moves, else the target would
            // move too.
            if (!connected)
            {
                for (int i = 0; i < connectedNodes.Count; i++)
                    connectedNodes[i].Transform(matrix);
            }
            else
                Transform(matrix, true);
        }

        /// <summary>
        /// Weld node to the specified node in editor and aligns this node to the target.
        /// </summary>
        /// <param name="target">The node to weld on.</param>
        /// <returns>Return true of operation succeed.</returns>
        public bool EditorWeldTo(TNode target)
        {
            // Nodes already sharing an arc are not welded, since that would collapse the arc onto
            // one point.
            if (GetFirstArc(target) != null)
            {
                IDrasarioLogger.LogWarning<RoadGraphRuntimeLoggerTags>("Node cannot be weld", null);
                
                return false;
            }

            // Alignment must come before Weld so the merged node keeps the target frame and Weld's
            // forward dot test sees aligned forwards.
            AlignTo(target);

            SplineGraph<TNode, TArc> graph = Graph;

            graph.Weld(This, target);

            // After the weld, direction flips spread from the target through deformable arcs.
            target.PropagatesReverse();

            graph.OnEditorWeld();
            
            return true;
        }

        /// <summary>
        /// Try to find the common arc with specified node.
        /// </summary>
        /// <param name="node">Node to find.</param>
        /// <returns>Return an arc if the specified node is connected by this, null otherwise.</returns>
        public SplineArc<TNode, TArc> GetFirstArc(SplineNode<TNode, TArc> node)
        {
            ArcCollection<TArc> arcs = Arcs;

            for (int i = 0; i < arcs.Count; i++)
            {
                SplineArc<TNode, TArc> arc = arcs[i];

                if (arc.SourceNode == node || arc.TargetNode == node)
                    return arc;
            }

            return null;
        }
        
        /// <summary>
        /// Convert boolean to correct direction for first forward location.
        /// </summary>
        /// <param name="rightForward">Suppose the location of the first forward is right.</param>
        [HideInInspector]
        public bool GetFirstForwardLocation(bool rightForward)
        {
            TArc arc = FirstForwardArc;

            // Flips the given side when this node's first forward arc has its tangent reversed
            // here; with no such arc the input is returned as is.
            if (arc != null && arc.IsTangentReversed(arc.SourceNode == This))
            {
                return !rightForward;
            }
            
            return rightForward;
        }

        /// <summary>
        /// Reverse the node forward and propagate the reverse if has a chain reaction.
        /// </summary>
        [ShowMethod(true)]
        public void Reverse()
        {
            ReversesNoPropagate();
            PropagatesReverse();
        }

        /// <summary>
        /// Reverse the node forward without propagation.
        /// </summary>
        [ShowMethod(true)]
        public void ReversesNoPropagate()
        {
            // Forward and the sign of every tangent length flip together, so each tangent keeps
            // its world direction and the curves do not change.
            _forward = -_forward;

            for (int i = 0; i < Arcs.Count; i++)
            {
                TArc arc = Arcs[i];

                if (arc.SourceNode == This)
                    arc.TangentInLength = -arc.TangentInLength;
                else
                    arc.TangentOutLength = -arc.TangentOutLength;
            }
        }

        /// <summary>
        /// Propagates the reverse forward to nodes which have relation with this node.
        /// </summary>
        [ShowMethod(true)]
        public void PropagatesReverse()
        {
            UndirectedDepthFirstSearch<TNode, TArc> dfs = new UndirectedDepthFirstSearch<TNode, TArc>();

            dfs.VisitArc += (TArc arc, bool reversed, VisitParameters parameters) =>
            {
                // Non-deformable arcs stop the walk, so flips spread only through deformable arcs.
                if (!arc.Deformable)
                    parameters.Stop(false);
            };

            dfs.VisitNode += (TNode node, VisitParameters parameters) =>
            {
                TArc parentArc = dfs.GetParentArc(node);

                if (parentArc != null)
                {
                    bool source = node == parentArc.SourceNode;

                    // When the parent arc's two end tangents differ in reversal, the child node is
                    // flipped so the pair agrees again.
                    if (parentArc.IsTangentReversed(!source) != parentArc.IsTangentReversed(source))
                        node.ReversesNoPropagate();
                }
            };

            dfs.Visit(This);
        }

        #endregion
    }
}
