/*
 * Names one end of a graph link as a node index plus port ID, used as a dictionary key by
 * GraphNode.ComputeInputToOutputDictionary.
 */
using System;
using UnityEngine;

namespace Drasario.Common.NodeGraph
{
    [Serializable]
    public struct NodeLinkPoint : IEquatable<NodeLinkPoint>
    {
        [SerializeField]
        public int nodeIndex;
        [SerializeField]
        public int portID;

        public NodeLinkPoint(int nodeIndex, int portID)
        {
            this.nodeIndex = nodeIndex;
            this.portID = portID;
        }

        public bool Equals(NodeLinkPoint other)
        {
            return other.nodeIndex == nodeIndex && other.portID == portID;
        }

        public override int GetHashCode()
        {
            // XOR mixes the fields, so (1,2) and (2,1) share hash 3, while Equals still tells them
            // apart.
            return (nodeIndex ^ portID).GetHashCode();
        }
    }
}
