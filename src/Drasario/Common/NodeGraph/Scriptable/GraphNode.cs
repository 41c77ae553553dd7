using Drasario.Common.Graph;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.NodeGraph.Scriptable
{
    [Serializable]
    [CreateAssetMenu(fileName = "ScriptableGraphNode", menuName = "Drasario/GraphEditor/NodeGraph")]
    public class GraphNode : Node, IGraphNode
    {
        #region Static Methods
        private static readonly string Identifier = "Graph Node";

        /// <summary>
        /// Registers this type's factory under its identifier so Node.Create can build it by name.
        /// </summary>
        public new static void Initialize()
        {
            Node.AddNodeCreation(Identifier, Node.CreateNode<GraphNode>);
        }
        #endregion

        #region Fields
        [SerializeField]
        [HideInInspector]
        private List<Node> _nodes = new List<Node>();
        [SerializeField]
        [HideInInspector]
        private List<NodeLink> _links = new List<NodeLink>();

        [SerializeField]
        [HideInInspector]
        private string _path;
        #endregion

        #region Methods

        #region Node Methods
        public override string GetIdentifier()
        {
            return Identifier;
        }
        #endregion

        #region Graph Methods
        /// <summary>
        /// Returns how many nodes this Graph itself contains.
        /// </summary>
        public int GetNodeCount()
        {
            return _nodes.Count;
        }
        /// <summary>
        /// Returns the node pointed by the index.
        /// /!\ The instance returned is the original instance hold by the graph. Changing something on the instance will result in a change on the graph.
        /// </summary>
        public INode GetNode(int index)
        {
            return _nodes[index];
        }
        /// <summary>
        /// Adds a node in an existing graph.
        /// </summary>
        /// <returns>Index of the added node.</returns>
        public int AddNode(INode node)
        {
            var node_internal = node as Node;
            var count = _nodes.Count;
            int nodeIndex = count;
            bool swapNull = false;
            for (int i = 0; i < count; i++)
            {
                if(_nodes[i] == null)
                {
                    _nodes[i] = node_internal;
                    nodeIndex = i;
                    swapNull = true;
                    break;
                }
            }
            if (!swapNull)
                _nodes.Add(node_internal);
            return nodeIndex;
        }
        /// <summary>
        /// Removes a node in an existing graph, and all its links.
        /// </summary>
        /// <param name="nodeIndex">Index of node to remove.</param>
        public void RemoveNode(int nodeIndex)
        {
            // Remove link
            for (int i = _links.Count - 1; i >= 0; --i)
            {
                var link = _links[i];
                if (link.InputNodeIndex == nodeIndex
                    || link.OutputNodeIndex == nodeIndex)
                {
                    _links.RemoveAt(i);
                }
            }

            // Finally remove the node
            _nodes[nodeIndex].Delete();
            _nodes[nodeIndex] = null;
        }
        /// <summary>
        /// Returns the number of links this graph contains.
        /// </summary>
        public int GetLinkCount()
        {
            return _links.Count;
        }
        /// <summary>
        /// Returns the link indicated by the index.
        /// </summary>
        public NodeLink GetLink(int index)
        {
            return _links[index];
        }
        /// <summary>
        /// Adds a link between 2 node in the graph.
        /// </summary>
        public void AddLink(NodeLink link)
        {
            _links.Add(link);
        }
        /// <summary>
        /// Removes a link between 2 node in the graph.
        /// </summary>
        /// <param name="index">Index of the link</param>
        public void RemoveLink(int index)
        {
            _links.RemoveAt(index);
        }
        /// <summary>
        /// Returns adjacencies of the node referenced by nodeIndex.
        /// </summary>
        /// <param name="nodeIndex">Index of the node we want to seek.</param>
        public List<int> GetAdjacencies(int nodeIndex)
        {
            var adjacentNodes = new List<int>();
            var linkCount = _links.Count;
            
            for (int i = 0; i < linkCount; i++) // O(e)
            {
                var link = _links[i];
                if (link.InputNodeIndex == nodeIndex)
                    adjacentNodes.Add(link.OutputNodeIndex);
            }
            return adjacentNodes;
        }

        /// <summary>
        /// Maps each link's input point to its output point. When one input port has several links,
        /// the last one wins.
        /// </summary>
        public Dictionary<NodeLinkPoint, NodeLinkPoint> ComputeInputToOutputDictionary()
        {
            var adjacenciesDict = new Dictionary<NodeLinkPoint, NodeLinkPoint>();
            var linkCount = _links.Count;

            for (int i = 0; i < linkCount; i++)
            {
                var link = _links[i];

                var outputNode = new NodeLinkPoint(link.OutputNodeIndex, link.OutputPortId);
                var inputNode = new NodeLinkPoint(link.InputNodeIndex, link.InputPortID);

                adjacenciesDict[inputNode] = outputNode;
            }
            return adjacenciesDict;
        }

        #endregion
        #endregion
    }
}
