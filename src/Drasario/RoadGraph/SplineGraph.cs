/*
 * Extends the generic graph with spline-specific operations and makes it a container component.
 * Welding first flips tangents on the source node's arcs when the two nodes face opposite ways, so
 * the merged node keeps one consistent forward. Transform moves each node reached through a set of
 * arcs exactly once, and FindNearestNodes does a linear radius scan. After loading data older than
 * version 2, node forwards and signed tangent lengths are rebuilt from the stored tangent vectors,
 * and reverses are propagated from non-deformable arcs.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Graph which controlling universal splines.
    /// </summary>
    /// <typeparam name="TNode">Spline node type.</typeparam>
    /// <typeparam name="TArc">Spline arc type.</typeparam>
    public class SplineGraph<TNode, TArc> : Graph<TNode, TArc>, IDtdVersionable, IComponent
        where TNode : SplineNode<TNode, TArc>
        where TArc : SplineArc<TNode, TArc>
    {
        /// <summary>
        /// Set by OnAttachToContainer and stays null until the graph is attached.
        /// </summary>
        private ComponentContainer _container;
        
        /// <summary>
        /// Container of this class.
        /// </summary>
        public ComponentContainer Container
        {
            get { return _container; }
        }

        /// <summary>
        /// Called when this component is attached to its container.
        /// </summary>
        /// <param name="container"></param>
        public virtual void OnAttachToContainer(ComponentContainer container)
        {
            _container = container;
        }

        /// <summary>
        /// Weld two nodes.
        /// </summary>
        public override void Weld(TNode sourceNode, TNode targetNode, bool postWeld = true)
        {
            // A negative dot means the forwards differ by more than 90 degrees. Each arc touching
            // sourceNode then has its tangent at that end negated, so its curve still leaves along
            // the same line once the node shares the target's forward. This runs before base.Weld,
            // reading sourceNode.Arcs as it stands then.
            if (Vector3.Dot(sourceNode.Forward, targetNode.Forward) < 0)
            {
                ArcCollection<TArc> arcs = sourceNode.Arcs;

                for (int i = 0; i < arcs.Count; i++)
                {
                    TArc arc = arcs[i];

                    // When sourceNode is the arc's source, its in tangent is reversed; otherwise
                    // its out tangent is.
                    arc.ReverseTangent(arc.SourceNode == sourceNode);
                }
            }

            base.Weld(sourceNode, targetNode, postWeld);
        }

        /// <summary>
        /// Find the nearest nodes from a given nodes collection.
        /// </summary>
        /// <param name="nodes">The collection to query.</param>
        /// <param name="position">The origin position of search.</param>
        /// <param name="maxDistance">The maximum distance allow.</param>
        /// <returns>Returns the merged nodes.</returns>
        public static List<TNode> FindNearestNodes(NodeCollection<TNode> nodes, Vector3 position, float maxDistance)
        {
            List<TNode> list = new List<TNode>();
            // Squared distances avoid square roots. The test is strict, so with maxDistance 2
            // (sqrMax 4) a node exactly 2 units away is left out.
            float sqrMax = maxDistance * maxDistance;

            for (int i = 0; i < nodes.Count; i++)
            {
                TNode node = nodes[i];

                if ((position - node.Position).sqrMagnitude < sqrMax)
                    list.Add(node);
            }

            return list;
        }

        /// <summary>
        /// Transform all nodes founded in arcs collection by the specified matrix.
        /// </summary>
        /// <param name="matrix">Transform matrix.</param>
        public void Transform(Matrix4x4 matrix)
        {
            Transform(Arcs, matrix);
        }

        /// <summary>
        /// Transform the specified nodes and arcs.
        /// </summary>
        /// <param name="arcs">Arc collection to gather the nodes to transform</param>
        /// <param name="matrix">Transformation matrix</param>
        public void Transform(ArcCollection<TArc> arcs, Matrix4x4 matrix)
        {
            // A node shared by several arcs is transformed only once; without this set the matrix
            // would be applied to it again for every arc that touches it.
            HashSet<TNode> nodes = new HashSet<TNode>();

            for (int i = 0; i < arcs.Count; i++)
            {
                TArc arc = arcs[i];
                TNode node = arc.SourceNode;

                if (!nodes.Contains(node))
                {
                    node.Transform(matrix);
                    nodes.Add(node);
                }

                node = arc.TargetNode;

                if (!nodes.Contains(node))
                {
                    node.Transform(matrix);
                    nodes.Add(node);
                }
            }
        }

        public virtual void OnEditorWeld()
        {
        }

        #region IDtdVersionable implementation

        void IDtdVersionable.OnAfterDeserialize(int version)
        {
            // Older data stored raw tangent vectors. The three passes must run in this order,
            // because tangent lengths take their sign from the forwards rebuilt in the first pass.
            if (version < 2)
            {
                foreach (TNode node in Nodes)
                {
                    TArc firstArc = node.GetFirstArc(true);

                    if (firstArc != null)
                    {
                        Vector3 mid = (firstArc.TargetNode.Position + firstArc.SourceNode.Position) * 0.5f;
                        Vector3 distanceMark = firstArc.SourceNode == node ? mid - firstArc.SourceNode.Position : mid - firstArc.TargetNode.Position;

                        distanceMark.Normalize();

                        Vector3 direction = (firstArc.SourceNode == node ? firstArc._tangentIn : firstArc._tangentOut).normalized;

                        // Flips the tangent direction so the forward points from the node toward
                        // the arc midpoint. Mathf.Sign returns 1 for a zero dot, which keeps the
                        // direction unchanged.
                        direction *= Mathf.Sign(Vector3.Dot(distanceMark, direction));

                        node._forward = direction;
                    }
                }

                foreach (TArc arc in Arcs)
                {
                    arc._tangentInLength = arc._tangentIn.magnitude;
                    // The length is positive when the stored tangent agrees with the node forward
                    // and negative otherwise, including when the dot is exactly zero.
                    arc._tangentInLength *= Vector3Extensions.DotProduct(arc._tangentIn.normalized, arc.SourceNode._forward) > 0 ? 1 : -1;

                    arc._tangentOutLength = arc._tangentOut.magnitude;
                    arc._tangentOutLength *= Vector3Extensions.DotProduct(arc._tangentOut.normalized, arc.TargetNode._forward) > 0 ? 1 : -1;
                }

                foreach (TArc arc in Arcs)
                {
                    // Reverse propagation starts from both ends of each non-deformable arc,
                    // reversing connected nodes whose tangent direction disagrees across their
                    // parent arc.
                    if (!arc.Deformable)
                    {
                        arc.SourceNode.PropagatesReverse();
                        arc.TargetNode.PropagatesReverse();
                    }
                }
            }
        }

        void IDtdVersionable.OnBeforeSerialize()
        {
        }

        #endregion

        /// <summary>
        /// Called when the graph is rendered on SceneView
        /// </summary>
        public virtual void OnSceneGUI()
        {
        }

        #region IComponent implementation

        void IComponent.Update() {  }
        void IComponent.Awake() { }
        void IComponent.Start() { }
        void IComponent.OnEnable() { }
        void IComponent.OnDisable() { }
        void IComponent.OnCreate() { }
        void IComponent.OnDestroy() { }
        void IComponent.OnLevelLoaded() { }
        void IComponent.Reload() { }
        void IComponent.OnDrawGizmos() { }

        /// <summary>
        /// Only scene drawing and container attachment are forwarded to the overridable public
        /// methods; the other lifecycle calls do nothing.
        /// </summary>
        void IComponent.OnSceneGUI()
        {
            OnSceneGUI();
        }

        void IComponent.OnAttachToContainer(ComponentContainer container)
        {
            OnAttachToContainer(container);
        }

        #endregion
    }
}
