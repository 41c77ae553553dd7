/*
 * Keeps a graph of nodes and arcs that is stored twice: the graph holds flat node and arc lists,
 * and each node holds the list of arcs that touch it. Every node and arc also stores its position
 * in the flat list (Index) and a back-reference to the graph. Each add or remove goes through the
 * internal setters to keep both in step, and renumbers later elements so indices stay contiguous.
 * Weld and Split rewire arc endpoints on top of these primitives. Node arc lists are changed by
 * casting the node's read-only Arcs collection to ArcList, so every node's Arcs must be an
 * ArcList.
 */
using System.Collections.Generic;
using UnityEngine;
using Common = Drasario.Common;
using Serialization = Drasario.Serialization;
using Dtd = Drasario.Dtd;
using Drasario.Serialization;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// TNode and TArc refer to each other through their constraints, so nodes, arcs and the graph
    /// share one concrete pair of types.
    /// </summary>
    public class Graph<TNode, TArc> where TNode : Node<TNode, TArc> where TArc : Arc<TNode, TArc>
    {
        /// <summary>
        /// Flat node list; a node's Index equals its position here, for example the third node has
        /// Index 2.
        /// </summary>
        [DtdSerializeField]
        private NodeList<TNode> _nodes;
        /// <summary>
        /// Flat arc list, indexed the same way as _nodes, independently of the per-node arc lists.
        /// </summary>
        [DtdSerializeField]
        private ArcList<TArc> _arcs;

        public NodeCollection<TNode> Nodes { get { return _nodes; } }

        public ArcCollection<TArc> Arcs { get { return _arcs; } }

        public Graph()
        {
            _nodes = new NodeList<TNode>();
            _arcs = new ArcList<TArc>();
        }

        /// <summary>
        /// The index is taken from Count before the add, so a node appended to a list of 4 gets
        /// Index 4, its actual position.
        /// </summary>
        public void AddNode(TNode node)
        {
            node._InternalSetGraph(this);
            node._InternalSetIndex(_nodes.Count);
            _nodes.Add(node);
        }

        /// <summary>
        /// Detaches every incident arc first, then the node, then renumbers the nodes that followed
        /// it. Example: with A0 B1 C2 D3, removing B leaves A C D and the loop sets C to 1 and D to
        /// 2.
        /// </summary>
        public void RemoveNode(TNode node)
        {
            var nodeArcs = GetArcs(node);
            // Goes backwards because RemoveArc deletes the arc from this same list, which shifts
            // later entries.
            for (int i = nodeArcs.Count - 1; i >= 0; i--)
            {
                TArc arc = nodeArcs[i];
                RemoveArc(arc);
            }
            _nodes.Remove(node);
            // Starts at the removed node's old Index, which it still holds because it is only
            // renumbered while in the list.
            for (int i = node.Index; i < _nodes.Count; i++)
            {
                _nodes[i]._InternalSetIndex(i);
            }
            node._InternalSetGraph(null);
        }

        /// <summary>
        /// The arc's SourceNode and TargetNode must already be set, since the arc is registered in
        /// both endpoints' arc lists as well as the flat list.
        /// </summary>
        public void AddArc(TArc arc)
        {
            arc._InternalSetGraph(this);
            arc._InternalSetIndex(_arcs.Count);
            GetArcs(arc.SourceNode).Add(arc);
            GetArcs(arc.TargetNode).Add(arc);
            _arcs.Add(arc);
        }

        /// <summary>
        /// Undoes AddArc in reverse: takes the arc out of both endpoint lists and the flat list,
        /// then renumbers the arcs after it.
        /// </summary>
        public void RemoveArc(TArc arc)
        {
            GetArcs(arc.SourceNode).Remove(arc);
            GetArcs(arc.TargetNode).Remove(arc);
            _arcs.Remove(arc);
            for (int i = arc.Index; i < _arcs.Count; i++)
            {
                _arcs[i]._InternalSetIndex(i);
            }
            arc._InternalSetGraph(null);
        }

        /// <summary>
        /// Reads the endpoints after RemoveArc, so it relies on the arc still reporting its nodes
        /// once it is detached.
        /// </summary>
        public void RemoveArcAndNodesWithNoArcs(TArc arc)
        {
            // Remove the arc
            RemoveArc(arc);
            // Remove nodes without arcs
            if (arc.SourceNode.Arcs.Count == 0)
            {
                RemoveNode(arc.SourceNode);
            }
            if (arc.TargetNode.Arcs.Count == 0)
            {
                RemoveNode(arc.TargetNode);
            }
        }

        /// <summary>
        /// Empties only the flat lists; the nodes' own arc lists, their indices and graph
        /// references are left as they were.
        /// </summary>
        public void Clear()
        {
            _nodes.Clear();
            _arcs.Clear();
        }

        /// <summary>
        /// Scans only sourceNode's arc list and accepts an arc in either direction, returning the
        /// first match or null.
        /// </summary>
        public TArc GetArc(TNode sourceNode, TNode targetNode)
        {
            ArcCollection<TArc> arcs = sourceNode.Arcs;
            for (int i = 0; i < arcs.Count; i++)
            {
                TArc arc = arcs[i];
                // Every arc in sourceNode's list has sourceNode as one endpoint, so if it is not
                // the source it is the target, and the other end is checked in the else branch.
                // Example: arc X from B to A, GetArc(A, B) takes the else branch and returns X.
                if (arc.SourceNode == sourceNode)
                {
                    if (arc.TargetNode == targetNode)
                    {
                        return arc;
                    }
                }
                else
                {
                    if (arc.SourceNode == targetNode)
                    {
                        return arc;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Moves all nodes and arcs of another graph into this one, appending them with new indices
        /// (3 existing nodes plus 2 moved ones gives Index 3 and 4). Node arc lists travel
        /// unchanged, and the other graph is left empty.
        /// </summary>
        public void AddGraph(Graph<TNode, TArc> graph)
        {
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                TNode node = graph.Nodes[i];
                node._InternalSetGraph(this);
                node._InternalSetIndex(_nodes.Count);
                _nodes.Add(node);
            }
            for (int i = 0; i < graph.Arcs.Count; i++)
            {
                TArc arc = graph.Arcs[i];
                arc._InternalSetGraph(this);
                arc._InternalSetIndex(_arcs.Count);
                _arcs.Add(arc);
            }
            graph._nodes.Clear();
            graph._arcs.Clear();
        }

        // Unify nodes, removing the "source" node
        public virtual void Weld(TNode source, TNode target, bool postWeld = true)
        {
            // Links between the same node are not allowed
            if (source == target)
            {
                // Welding a node onto itself does nothing.
                return;
            }
            // Update all the source node arcs
            ArcList<TArc> arcs = GetArcs(source);
            // Goes backwards because RemoveArc below deletes from this same list.
            for (int i = arcs.Count - 1; i >= 0; --i)
            {
                TArc arc = arcs[i];
                // If the source node is the original one, update target node
                if (arc.SourceNode == source)
                {
                    // If the source and target are the same, removes the arc
                    if (arc.TargetNode == target)
                    {
                        RemoveArc(arc);
                        continue;
                    }
                    // Only the endpoint that was `source` is replaced, so the arc keeps its
                    // direction.
                    arc._InternalSetNodes(target, arc.TargetNode);
                }
                // Else, update the original node
                else
                {
                    // If the source and target are the same, removes the arc
                    if (arc.SourceNode == target)
                    {
                        RemoveArc(arc);
                        continue;
                    }
                    // Here `source` was the arc's target, so the target end is moved to `target`
                    // and the source end is kept.
                    arc._InternalSetNodes(arc.SourceNode, target);
                }
                // Add the arc to the target node arcs
                GetArcs(target).Add(arc);
            }
            // Clear all the source node arcs
            arcs.Clear();
            // Remove source node
            RemoveNode(source);
        }

        /// <summary>
        /// Moves arcs of a node onto a clone that is added to the graph. With no splitFunction only
        /// the last arc in the list is moved and the loop stops. With a function, every arc it
        /// accepts is moved. The clone is created lazily on the first move, so null is returned
        /// when nothing moves, for example for a node without arcs. Example: node N with arcs [a,
        /// b, c] and no function gives a clone holding c.
        /// </summary>
        public virtual TNode Split(TNode node, System.Func<TArc, bool> splitFunction = null, bool postSplit = true)
        {
            ArcList<TArc> arcs = GetArcs(node);

            TNode newNode = null;
            // Goes backwards because moved arcs are removed from this list with arcs.Remove.
            for (int i = arcs.Count - 1; i >= 0; --i)
            {
                TArc arc = arcs[i];
                if (splitFunction == null || splitFunction(arc))
                {
                    if (newNode == null)
                    {
                        newNode = node.Clone();
                        AddNode(newNode);
                    }
                    // If the source node is the original one, update target node
                    if (arc.SourceNode == node)
                    {
                        arc._InternalSetNodes(newNode, arc.TargetNode);
                    }
                    // Else, update the original node
                    else
                    {
                        arc._InternalSetNodes(arc.SourceNode, newNode);
                    }
                    // Remove the arc from the original node arcs
                    arcs.Remove(arc);
                    // Add the arc to the new node arcs
                    GetArcs(newNode).Add(arc);

                    if (splitFunction == null)
                    {
                        break;
                    }
                }
            }
            return newNode;
        }

        /// <summary>
        /// Checks only one direction of consistency: every arc in the flat list appears in both of
        /// its endpoints' arc lists.
        /// </summary>
        public void AssertValid()
        {
            foreach (TArc arc in Arcs)
            {
                TNode source = arc.SourceNode;
                TNode target = arc.TargetNode;
                Drasario.Common.Utils.Assert(source.Arcs.Contains(arc), "Source node doesn't contain arc");
                Drasario.Common.Utils.Assert(target.Arcs.Contains(arc), "Target node doesn't contain arc");
            }
        }

        /// <summary>
        /// The `as` cast yields null for a collection that is not an ArcList, so callers depend on
        /// nodes using ArcList.
        /// </summary>
        private ArcList<TArc> GetArcs(TNode node)
        {
            return node.Arcs as ArcList<TArc>;
        }

    }
}
