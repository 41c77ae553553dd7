using System.Collections.Generic;

namespace Drasario.Graphics
{
    /// <summary>
    /// Node allocation of the quad tree: the root cells start free; taking a node at a depth with
    /// none free opens (splits) a node one level up, and freeing the last used child of an opened
    /// node closes it again, so free space merges back upwards.
    /// </summary>
    public partial class GraphicsQuadTree
    {
        /// <summary>
        /// Creates every node of root cell (splitX, splitY) at one depth, with its links and its
        /// viewport normalized to the whole tree; only root nodes start available.
        /// </summary>
        private unsafe void CreateNodes(int splitX, int splitY, int depth, ref int count)
        {
            int slotsPerSide = 1 << depth;
            float cellSize = 1.0f / _split;
            float slotSize = cellSize / slotsPerSide;

            for (int slotY = 0; slotY < slotsPerSide; slotY++)
            {
                for (int slotX = 0; slotX < slotsPerSide; slotX++)
                {
                    int nodeIndex = GetNodeIndex(splitX, splitY, depth, slotX, slotY);
                    ref Node node = ref _nodes[nodeIndex];
                    node.flags = 0;
                    node.depth = depth;
                    node.parentIndex = GetNodeIndex(splitX, splitY, depth - 1, slotX / 2, slotY / 2);
                    for (int child = 0; child < 4; child++)
                        node.childrenIndex[child] = GetNodeIndex(splitX, splitY, depth + 1, slotX * 2 + (child & 1), slotY * 2 + (child >> 1));
                    node.viewport = new UnityEngine.Rect(splitX * cellSize + slotX * slotSize, splitY * cellSize + slotY * slotSize, slotSize, slotSize);

                    if (depth == 0)
                    {
                        node.Available = true;
                        _availableNodes[0].Add(nodeIndex);
                    }
                    count++;
                }
            }
        }

        /// <summary>
        /// Takes a free node of the given depth, opening a node of the level above when that depth
        /// has none. False when the whole tree has no room at that depth.
        /// </summary>
        public unsafe bool TryGetNode(int depth, out int nodeIndex)
        {
            nodeIndex = -1;
            if (depth < 0 || depth >= _depth)
                return false;

            List<int> available = _availableNodes[depth];
            if (available.Count == 0)
            {
                if (!TryGetNode(depth - 1, out int parentIndex))
                    return false;

                // The parent counts as opened rather than used; its four children become free.
                _nodeCount--;
                ref Node parent = ref _nodes[parentIndex];
                parent.Open = true;
                for (int child = 3; child >= 0; child--)
                {
                    int childIndex = parent.childrenIndex[child];
                    _nodes[childIndex].Available = true;
                    _nodes[childIndex].Open = false;
                    available.Add(childIndex);
                }
            }

            nodeIndex = available[available.Count - 1];
            available.RemoveAt(available.Count - 1);
            _nodes[nodeIndex].Available = false;
            _nodeCount++;
            return true;
        }

        /// <summary>
        /// Gives a node back and closes its parent when all four children are free again, up the
        /// tree. Returns the depth of the largest free node this made (the node's own depth when
        /// nothing merged).
        /// </summary>
        public unsafe int FreeNode(int nodeIndex)
        {
            ref Node node = ref _nodes[nodeIndex];
            int depth = node.depth;
            if (node.Available)
                return depth;

            node.Available = true;
            _availableNodes[depth].Add(nodeIndex);
            _nodeCount--;

            int parentIndex = node.parentIndex;
            if (parentIndex < 0)
                return depth;

            ref Node parent = ref _nodes[parentIndex];
            for (int child = 0; child < 4; child++)
            {
                ref Node sibling = ref _nodes[parent.childrenIndex[child]];
                if (!sibling.Available || sibling.Open)
                    return depth;
            }

            for (int child = 0; child < 4; child++)
            {
                int siblingIndex = parent.childrenIndex[child];
                _nodes[siblingIndex].Available = false;
                _availableNodes[depth].Remove(siblingIndex);
            }

            // The closed parent is handed back like a used node, so it can merge further up.
            parent.Open = false;
            _nodeCount++;
            return FreeNode(parentIndex);
        }
    }
}
