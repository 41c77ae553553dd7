/*
 * Lays out a fixed pool of quad-tree nodes for every depth level up front, in one flat array.
 * Level i holds split × split top-level cells, each divided into 2^i × 2^i nodes, and the levels
 * are stored one after another, so GetNodeIndex computes a node's array position arithmetically
 * instead of following links. Per-level lists of available node indices are sized in the
 * constructor, and derived classes can override the virtual Dispose, BeginFrame and EndFrame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Graphics
{
    public partial class GraphicsQuadTree
    {
        public struct Node
        {
            public enum Flag : byte
            {
                Open = (1 << 0),
                Available = (1 << 1)
            }

            public byte flags;
            public int parentIndex;
            public unsafe fixed int childrenIndex[4];
            public Rect viewport;
            public int depth;

            /// <summary>
            /// Toggles the bit with XOR only when its current state differs from value, so the same
            /// call both sets and clears; e.g. flags 0b01 with SetFlag(Available, true) becomes
            /// 0b11.
            /// </summary>
            public void SetFlag(Flag flag, bool value)
            {
                if (CheckFlag(flag) != value)
                {
                    flags ^= (byte)flag;
                }
            }

            public bool CheckFlag(Flag flag)
            {
                return ((flags & (byte)flag) != 0);
            }

            public bool Open
            {
                get => CheckFlag(Flag.Open);
                set => SetFlag(Flag.Open, value);
            }

            public bool Available
            {
                get => CheckFlag(Flag.Available);
                set => SetFlag(Flag.Available, value);
            }
        }

        private int _split;
        private int _depth;
        private Node[] _nodes;
        protected List<int>[] _availableNodes;
        private int _maximumUsedNodeCount;
        private int _nodeCount;

        public int Split => _split;
        public int Depth => _depth;
        public int MaximumUsedNodeCount => _maximumUsedNodeCount;
        public int NodeCount => _nodeCount;
        public ref Node this[int index] => ref _nodes[index];

        public GraphicsQuadTree(int split, int depth)
        {
            _split = split;
            _depth = depth;
            _nodeCount = 0;

            int totalNodeCount = 0;

            _availableNodes = new List<int>[_depth];
            for (int i = 0; i < _depth; ++i)
            {
                int depthLevel = (int)Mathf.Pow(2, i);
                // Level i has split² × 4^i nodes; with split 2 and depth 3 the levels hold 4, 16
                // and 64 nodes, 84 in total, and _maximumUsedNodeCount ends as 64, the deepest
                // level's count.
                int currentDepthNodeCount = split * split * depthLevel * depthLevel;
                totalNodeCount += currentDepthNodeCount;

                _maximumUsedNodeCount = currentDepthNodeCount;

                _availableNodes[i] = new List<int>(currentDepthNodeCount);
            }

            _nodes = new Node[totalNodeCount];
            var count = 0;
            for (int i = 0; i < _depth; ++i)
            {
                for (int y = 0; y < split; y++)
                {
                    for (int x = 0; x < split; x++)
                    {
                        // count is shared by ref across all CreateNodes calls, which run level by
                        // level, then row by row of top-level cells.
                        CreateNodes(x, y, i, ref count);
                    }
                }
            }
        }

        public virtual void Dispose()
        {
            _nodes = null;
            _nodeCount = 0;
            _availableNodes = null;
        }

        public virtual void BeginFrame()
        {
        }

        public virtual void EndFrame()
        {
        }

        /// <summary>
        /// Returns -1 for a depth outside 0..Depth-1. Otherwise sums the node counts of all
        /// shallower levels, adds the start of cell (splitX, splitY)'s block of 2^depth × 2^depth
        /// nodes, then the row-major slot inside it; with split 2, depth 1, cell (1,0) and slot
        /// (1,1): 4 + 1×4 + 3 = 11.
        /// </summary>
        private int GetNodeIndex(int splitX, int splitY, int depth, int slotX, int slotY)
        {
            if (depth < 0 || depth >= _depth)
                return -1;

            // Add the indices of all the nodes handled by previous depth levels
            int nodeIndex = 0;
            for (int i = 0; i < depth; ++i)
            {
                int depthLevel = (int)Mathf.Pow(2, i);
                nodeIndex += _split * _split * depthLevel * depthLevel;
            }

            int newViewportHeight = (int)Mathf.Pow(2, depth);
            nodeIndex += ((splitY * _split + splitX) * newViewportHeight * newViewportHeight) + (slotY * newViewportHeight + slotX);
            return nodeIndex;
        }
    }
}
