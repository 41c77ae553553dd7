/*
 * Implements a lighter graph in which nodes link directly to neighbour nodes, with no arc objects.
 * NodeLinkCollection is the read-only view the nodes expose, and NodeLinkList adds the mutators
 * that NodeLinkGraph reaches by casting. AddLink and RemoveLink update both ends, so each link is
 * recorded on both nodes. Like Graph, the graph keeps every node's Index equal to its position and
 * sets its back-reference on add and remove. Reindex reorders the flat list by connected
 * component.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Common = Drasario.Common;
using Serialization = Drasario.Serialization;
using Dtd = Drasario.Dtd;
using Drasario.Serialization;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// A read-only view over IndexedCollection's inner `_list`; mutators exist only on the
    /// NodeLinkList subclass.
    /// </summary>
    public class NodeLinkCollection<TNode> : IndexedCollection<TNode>
    {
        public NodeLinkCollection() { }

        public NodeLinkCollection(IEnumerable<TNode> collection) : base(collection) { }
    }

    /// <summary>
    /// Adds mutation on the inherited `_list`. Nodes expose their links as the base type, and only
    /// the graph casts back to this type.
    /// </summary>
    public class NodeLinkList<TNode> : NodeLinkCollection<TNode>
    {
        public NodeLinkList() { }

        public NodeLinkList(IEnumerable<TNode> collection) : base(collection) { }

        public void Add(TNode node)
        {
            _list.Add(node);
        }
        public void Insert(int index, TNode node)
        {
            _list.Insert(index, node);
        }

        public void Remove(TNode node)
        {
            _list.Remove(node);
        }

        public void RemoveAt(int index)
        {
            _list.RemoveAt(index);
        }

        public void Clear()
        {
            _list.Clear();
        }

        /// <summary>
        /// `new` hides the base indexer to add a setter that writes straight into `_list`.
        /// </summary>
        public new TNode this[int index]
        {
            get { return _list[index]; }
            set { _list[index] = value; }
        }
    }
    
    /// <summary>
    /// Self-referencing base class: TNode is the concrete node type, so Links and Graph are typed
    /// to it.
    /// </summary>
    public class NodeLink<TNode> where TNode : NodeLink<TNode>
    {
        [DtdSerializeField]
        private int _index;
        [DtdSerializeField]
        private NodeLinkGraph<TNode> _graph;
        [DtdSerializeField]
        private NodeLinkList<TNode> _links = new NodeLinkList<TNode>();

        [Common.ShowInDebug]
        public NodeLinkCollection<TNode> Links { get { return _links; } }

        public int Index { get { return _index; } }

        [HideInInspector]
        public NodeLinkGraph<TNode> Graph {  get { return _graph; } }

        /// <summary>
        /// Linear scan using reference comparison, since NodeLink defines no equality operator.
        /// </summary>
        public bool HasLink(TNode targetNode)
        {
            for (int i = 0; i < _links.Count; i++)
            {
                if (_links[i] == targetNode)
                {
                    return true;
                }
            }
            return false;
        }



        /// <summary>
        /// Called by NodeLinkGraph when it adds, inserts, renumbers or reorders nodes.
        /// </summary>
        internal void _InternalSetIndex(int index)
        {
            _index = index;
        }

        internal void _InternalSetGraph(NodeLinkGraph<TNode> graph)
        {
            _graph = graph;
        }
    }

    /// <summary>
    /// Owns the flat node list. Links live on the nodes, so the graph's own storage is only
    /// `_nodes`.
    /// </summary>
    public class NodeLinkGraph<TNode> where TNode : NodeLink<TNode>
    {
        [DtdSerializeField]
        private NodeLinkList<TNode> _nodes;

        public NodeLinkGraph()
        {
            _nodes = new NodeLinkList<TNode>();
        }

        public NodeLinkCollection<TNode> Nodes { get { return _nodes; } }

        public void AddNode(TNode node)
        {
            node._InternalSetGraph(this);
            node._InternalSetIndex(_nodes.Count);
            _nodes.Add(node);
        }

        /// <summary>
        /// Inserting shifts every later node, so indices are rewritten from `index` on. Example:
        /// inserting X at 1 into [A0, B1] gives A0, X1, B2.
        /// </summary>
        public void InsertNode(int index, TNode node)
        {
            node._InternalSetGraph(this);
            _nodes.Insert(index, node);
            for (int i = index; i < _nodes.Count; i++)
            {
                _nodes[i]._InternalSetIndex(i);
            }
        }

        /// <summary>
        /// Removes the node from each neighbour's link list, then from the flat list, then
        /// renumbers. The node's own Links list is not cleared.
        /// </summary>
        public void RemoveNode(TNode node)
        {
            for (int i = node.Links.Count - 1; i >= 0; i--)
            {
                GetLinks(node.Links[i]).Remove(node);
            }
            _nodes.Remove(node);
            for (int i = node.Index; i < _nodes.Count; i++)
            {
                _nodes[i]._InternalSetIndex(i);
            }
            node._InternalSetGraph(null);
        }

        /// <summary>
        /// Records the link on both nodes without checking for an existing one, so calling it twice
        /// gives duplicate entries, which RemoveDuplicatedLinkAndNode can strip.
        /// </summary>
        public void AddLink(TNode sourceNode, TNode targetNode)
        {
            GetLinks(sourceNode).Add(targetNode);
            GetLinks(targetNode).Add(sourceNode);
        }

        public void RemoveLink(TNode sourceNode, TNode targetNode)
        {
            GetLinks(sourceNode).Remove(targetNode);
            GetLinks(targetNode).Remove(sourceNode);
        }

        /// <summary>
        /// Reorders nodes so each connected component is contiguous. A search starts at the
        /// lowest-positioned unvisited node and the list is rebuilt in the order the search reports
        /// nodes, with Index set to 0..n-1. Example: [A, B, C] with only A–C linked gives A and C
        /// in visit order, then B.
        /// </summary>
        public void Reindex()
        {
            if (_nodes.Count == 0)
            {
                return;
            }
            HashSet<TNode> visitedNodes = new HashSet<TNode>();
            List<TNode> nodes = new List<TNode>();
            for (int i = 0; i < _nodes.Count; i++)
            {
                TNode node = _nodes[i];
                if (!visitedNodes.Contains(node))
                {
                    // A fresh search per component. The shared visitedNodes set stops later start
                    // nodes that were already reached from being searched again.
                    var dfs = new UndirectedDepthFirstSearch<TNode>();
                    dfs.VisitNode += delegate (TNode n, VisitParameters parameters) 
                    { nodes.Add(n); visitedNodes.Add(n); };
                    dfs.Visit(node);
                }
            }
            // The list is rebuilt rather than sorted, so indices are reassigned from the collected
            // order.
            _nodes.Clear();
            for (int i = 0; i < nodes.Count; i++)
            {
                TNode node = nodes[i];
                node._InternalSetIndex(i);
                _nodes.Add(node);
            }
        }

        public void Clear()
        {
            _nodes.Clear();
        }

        /// <summary>
        /// Appends the other graph's nodes with indices after the existing ones and leaves the
        /// other graph empty. Links between nodes are kept as they are.
        /// </summary>
        public void AddGraph(NodeLinkGraph<TNode> graph)
        {
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                TNode node = graph.Nodes[i];
                node._InternalSetGraph(this);
                node._InternalSetIndex(_nodes.Count);
                _nodes.Add(node);
            }
            graph._nodes.Clear();
        }

        /// <summary>
        /// Cleans only this node's own list: drops self-links, because the set starts with the node
        /// itself, and repeated neighbours. Returns true if anything was removed. The backward scan
        /// keeps the last occurrence. Example: node A with [B, C, B, A] keeps [C, B].
        /// </summary>
        public bool RemoveDuplicatedLinkAndNode(TNode node)
        {
            bool changed = false;

            {
                HashSet<TNode> links = new HashSet<TNode>();
                links.Add(node);
                for (int i = node.Links.Count - 1; i >= 0; i--)
                {
                    TNode targetNode = node.Links[i];
                    if (links.Contains(targetNode))
                    {
                        GetLinks(node).RemoveAt(i);
                        changed = true;
                    }
                    else
                    {
                        links.Add(targetNode);
                    }
                }
            }
            return changed;
        }

        private NodeLinkList<TNode> GetLinks(TNode node)
        {
            return node.Links as NodeLinkList<TNode>;
        }
    }
}
