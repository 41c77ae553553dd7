using System;
using UnityEngine;

namespace Drasario.Common.NodeGraph
{
    /// <summary>
    /// Links store node indices rather than references, so they hold only while GraphNode keeps
    /// node slots stable.
    /// </summary>
    [Serializable]
    public struct NodeLink
    {
        [SerializeField]
        private int _inputNodeIndex;
        [SerializeField]
        private int _outputNodeIndex;
        [SerializeField]
        private int _inputPortId;
        [SerializeField]
        private int _outputPortId;

        public int InputNodeIndex => _inputNodeIndex;
        public int OutputNodeIndex => _outputNodeIndex;
        public int InputPortID => _inputPortId;
        public int OutputPortId => _outputPortId;

        /// <summary>
        /// Creates a new link between input and output nodes of the graph. (input/output are the nodes, not the ports)
        /// </summary>
        /// <param name="inputNodeIndex">Index of the input node in the node array.</param>
        /// <param name="outputNodeIndex">Index of the output node in the node array.</param>
        public NodeLink(int inputNodeIndex, int inputPortId, int outputNodeIndex, int ouputPortId)
        {
            _inputNodeIndex = inputNodeIndex;
            _inputPortId = inputPortId;
            _outputNodeIndex = outputNodeIndex;
            _outputPortId = ouputPortId;
        }
    }
}
