/*
 * Concrete road node. With update set, Transform applies the matrix to nodes reached by an
 * undirected depth-first search from this node. Stop is requested on arcs with no parent or a
 * deformable parent; without update, only the base transform runs. The arc lookups scan this
 * node's arcs in order and return the first match, or null.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadNode : RoadNode<RoadNode, RoadArc> {
        public override void Transform(Matrix4x4 matrix, bool update = false) {
            if (update)
            {
                // Each visited node gets Transform(matrix) with update false, so it takes the base
                // path and starts no new search.
                var depthFirstSearch = new UndirectedDepthFirstSearch<RoadNode, RoadArc>();
                depthFirstSearch.VisitNode += (currentNode, parameters) => {
                    currentNode.Transform(matrix);
                };

                depthFirstSearch.VisitArc += (currentArc, reversed, parameters) => {
                    // Requests a stop at arcs with no parent or a deformable parent, which limits
                    // how far the transform spreads.
                    if (currentArc.Parent == null || currentArc.Parent.Deformable)
                    {
                        parameters.Stop();   
                    }
                };

                depthFirstSearch.Visit(this);
            }
            else
            {
                base.Transform(matrix, update);
            }
        }

        /// <summary>
        /// Incoming arc: the first arc whose target is this node.
        /// </summary>
        public RoadArc GetSourceArc()
        {
            var arcs = Arcs;
            for (int i = 0; i < arcs.Count; i++)
            {
                var arc = arcs[i];
                if (arc.TargetNode == this)
                {
                    return arc;
                }
            }

            return null;
        }

        /// <summary>
        /// Outgoing arc: the first arc whose source is this node.
        /// </summary>
        public RoadArc GetTargetArc()
        {
            var arcs = Arcs;
            for (int i = 0; i < arcs.Count; i++)
            {
                var arc = arcs[i];
                if (arc.SourceNode == this)
                {
                    return arc;
                }
            }

            return null;
        }

        /// <summary>
        /// First of this node's arcs that has node at either end, in either direction.
        /// </summary>
        public RoadArc GetFirstArc(RoadNode node)
        {
            var arcs = Arcs;
            for (int i = 0; i < arcs.Count; i++)
            {
                var arc = arcs[i];
                if (arc.SourceNode == node || arc.TargetNode == node)
                {
                    return arc;
                }
            }

            return null;
        }
    }
}
