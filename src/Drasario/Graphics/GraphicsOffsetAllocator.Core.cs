/*
 * Hands out ranges of a fixed-size offset space and takes them back, keeping each free range as a
 * node from a fixed pool of maxAllocs nodes. Unused node indices live on a stack (freeNodes, with
 * its top at freeNodeOffset). Each free node sits in a doubly linked list for its size bin, and
 * every node is linked to the nodes on either side of it in offset order. An allocation takes two
 * calls: PrepareAllocate picks a bin from the bit masks, then Allocate, with no other change in
 * between, takes the head node of that bin and splits off the rest. Free merges a region with its
 * free neighbours and reinserts it, Clear resets everything to one region, and Defragment repacks
 * the live allocations into a second allocator.
 */
using System;

namespace Drasario.Graphics
{
    /// <summary>
    /// The bin work of the offset allocator: free regions are kept in lists per size bin (the bin
    /// is the size as a small float, five exponent bits and three mantissa bits), two bit masks
    /// tell which bins hold a region, and freed regions merge with free neighbours.
    /// </summary>
    public partial struct GraphicsOffsetAllocator
    {
        /// <summary>
        /// Pins the struct so the pointer overload can write to it in place; the pointer is valid
        /// only inside the fixed block.
        /// </summary>
        public static unsafe void Clear(ref GraphicsOffsetAllocator allocator)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator)
                Clear(allocatorPtr);
        }

        /// <summary>
        /// Forgets every allocation: the whole size becomes one free region.
        /// </summary>
        public static unsafe void Clear(GraphicsOffsetAllocator* allocator)
        {
            // freeStorage is zeroed because InsertNodeIntoBin below adds the whole size back.
            allocator->freeStorage = 0;
            allocator->usedBinsTop = 0;
            // The free node stack starts full, with its top index at maxAllocs - 1. E.g. with
            // maxAllocs 4 the loop below fills freeNodes with 3, 2, 1, 0.
            allocator->freeNodeOffset = allocator->maxAllocs - 1;

            for (int i = 0; i < NumTopBins; i++)
                allocator->usedBins[i] = 0;
            // Every bin list starts empty, so InsertNodeIntoBin sets the mask bits for the one
            // region it adds.
            for (int i = 0; i < NumLeafBins; i++)
                allocator->binIndices[i] = Node.Unused;

            // The free node stack pops node 0 first.
            for (uint i = 0; i < allocator->maxAllocs; i++)
                allocator->freeNodes[i] = allocator->maxAllocs - i - 1;

            // Pops node 0 and makes it the single free region from offset 0 over the whole size,
            // which also restores freeStorage to size.
            InsertNodeIntoBin(allocator, allocator->size, 0);
        }

        /// <summary>
        /// Frees both node arrays and nulls them, so a second Dispose frees nothing and
        /// PrepareAllocate, Free and ReportFull see the allocator as empty.
        /// </summary>
        public static unsafe void Dispose(GraphicsOffsetAllocator* allocator)
        {
            if (allocator->nodes != null)
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Free(allocator->nodes, Unity.Collections.Allocator.Persistent);
            if (allocator->freeNodes != null)
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Free(allocator->freeNodes, Unity.Collections.Allocator.Persistent);
            allocator->nodes = null;
            allocator->freeNodes = null;
            allocator->freeStorage = 0;
            allocator->usedBinsTop = 0;
        }

        /// <summary>
        /// Finds the smallest bin that surely fits size: first the size's own bin or a larger one in
        /// the same top bin, else the lowest larger top bin. False when nothing fits or no node is
        /// left for a split.
        /// </summary>
        public static unsafe bool PrepareAllocate(GraphicsOffsetAllocator* allocator, uint size, out AllocationIndex index)
        {
            // Both parts start as NoSpace, so Allocate refuses the index whenever this returns
            // false.
            index = new AllocationIndex { topBinIndex = AllocationHandle.NoSpace, leafBinIndex = AllocationHandle.NoSpace };

            if (allocator->nodes == null || allocator->freeNodeOffset == 0)
                return false;

            // Rounding up means every region in this bin or any higher one is at least size; a
            // region in a lower bin may be too small.
            uint minBinIndex = SmallFloat.UintToFloatRoundUp(size);
            // The upper bits of the bin index pick the top bin (one bit in usedBinsTop) and the
            // low bits pick the leaf within it (one bit in that top bin's byte of usedBins).
            uint minTopBinIndex = minBinIndex >> (int)TopBinsIndexShift;
            uint minLeafBinIndex = minBinIndex & LeafBinsIndexMask;

            uint topBinIndex = minTopBinIndex;
            uint leafBinIndex = AllocationHandle.NoSpace;

            // The leaf search runs only when the top bin holds a region; it looks from
            // minLeafBinIndex upward and gives NoSpace when no such leaf is set.
            if ((allocator->usedBinsTop & (1u << (int)topBinIndex)) != 0)
                leafBinIndex = FindLowestSetBitAfter(allocator->usedBins[topBinIndex], minLeafBinIndex);

            if (leafBinIndex == AllocationHandle.NoSpace)
            {
                // The minimum top bin is already the last one, so there is no larger top bin to
                // search.
                if (minTopBinIndex + 1 >= NumTopBins)
                    return false;

                topBinIndex = FindLowestSetBitAfter(allocator->usedBinsTop, minTopBinIndex + 1);
                if (topBinIndex == AllocationHandle.NoSpace)
                    return false;

                // Any leaf of a larger top bin fits.
                leafBinIndex = tzcnt_nonzero(allocator->usedBins[topBinIndex]);
            }

            index.topBinIndex = topBinIndex;
            index.leafBinIndex = leafBinIndex;
            return true;
        }

        /// <summary>
        /// Takes the first region of the bin PrepareAllocate found; what the allocation leaves of it
        /// goes back to the bins as a new free region right after it.
        /// </summary>
        public static unsafe AllocationHandle Allocate(GraphicsOffsetAllocator* allocator, uint size, AllocationIndex index)
        {
            if (index.topBinIndex == AllocationHandle.NoSpace || index.leafBinIndex == AllocationHandle.NoSpace)
                return AllocationHandle.Invalid;

            // Rebuilds, from its two parts, the flat bin index that binIndices and
            // InsertNodeIntoBin use.
            uint binIndex = (index.topBinIndex << (int)TopBinsIndexShift) | index.leafBinIndex;
            // The head of the bin list is taken; any region in this bin fits because
            // PrepareAllocate rounded the size up.
            uint nodeIndex = allocator->binIndices[binIndex];
            Node* node = &allocator->nodes[nodeIndex];
            // The node's full size is kept before dataSize is cut down to the request, because
            // freeStorage and the remainder both need it.
            uint nodeTotalSize = node->dataSize;
            node->dataSize = size;
            node->used = true;

            // Unlinks the head: the next node becomes the bin's head with no previous link.
            allocator->binIndices[binIndex] = node->binListNext;
            if (node->binListNext != Node.Unused)
                allocator->nodes[node->binListNext].binListPrev = Node.Unused;
            allocator->freeStorage -= nodeTotalSize;

            // When the bin empties, its leaf bit is cleared, and the top bit is cleared once no
            // leaf in that top bin is left, so the masks match the lists PrepareAllocate searches.
            if (allocator->binIndices[binIndex] == Node.Unused)
            {
                allocator->usedBins[index.topBinIndex] &= (byte)~(1u << (int)index.leafBinIndex);
                if (allocator->usedBins[index.topBinIndex] == 0)
                    allocator->usedBinsTop &= ~(1u << (int)index.topBinIndex);
            }

            // E.g. a 100-unit region at offset 0 serving 30 leaves 70, inserted as a free node at
            // offset 30 between this node and its old next neighbour.
            uint remainderSize = nodeTotalSize - size;
            if (remainderSize > 0)
            {
                uint newNodeIndex = InsertNodeIntoBin(allocator, remainderSize, node->dataOffset + size);
                Node* newNode = &allocator->nodes[newNodeIndex];

                // The new node takes this node's place as the previous neighbour of whatever came
                // after it.
                if (node->neighborNext != Node.Unused)
                    allocator->nodes[node->neighborNext].neighborPrev = newNodeIndex;
                newNode->neighborPrev = nodeIndex;
                newNode->neighborNext = node->neighborNext;
                node->neighborNext = newNodeIndex;
            }

            // metaData is the node index that Free takes back.
            return new AllocationHandle { offset = node->dataOffset, metaData = nodeIndex };
        }

        /// <summary>
        /// Gives the region of node nodeIndex back, merged with the free regions on each side.
        /// </summary>
        public static unsafe void Free(GraphicsOffsetAllocator* allocator, uint nodeIndex)
        {
            // Calls with no node arrays or with an out-of-range index do nothing.
            if (allocator->nodes == null || nodeIndex >= allocator->maxAllocs)
                return;

            Node* node = &allocator->nodes[nodeIndex];
            CheckIsTrue(node->used, "freeing a region that is not allocated");

            // offset and size grow into the merged region. E.g. a free [0,20), this [20,50) and a
            // free [50,80) end as one region of 80 at offset 0.
            uint offset = node->dataOffset;
            uint size = node->dataSize;

            if (node->neighborPrev != Node.Unused && !allocator->nodes[node->neighborPrev].used)
            {
                Node* prevNode = &allocator->nodes[node->neighborPrev];
                offset = prevNode->dataOffset;
                size += prevNode->dataSize;
                // RemoveNodeFromBin pushes the neighbour's node back onto the free stack, and this
                // node's previous link is moved past it.
                RemoveNodeFromBin(allocator, node->neighborPrev);
                node->neighborPrev = prevNode->neighborPrev;
            }

            if (node->neighborNext != Node.Unused && !allocator->nodes[node->neighborNext].used)
            {
                Node* nextNode = &allocator->nodes[node->neighborNext];
                size += nextNode->dataSize;
                RemoveNodeFromBin(allocator, node->neighborNext);
                node->neighborNext = nextNode->neighborNext;
            }

            // The links are saved now because the freed index goes back on the stack next, and
            // InsertNodeIntoBin may pop that same index and overwrite the whole node.
            uint neighborNext = node->neighborNext;
            uint neighborPrev = node->neighborPrev;

            // Pushed before InsertNodeIntoBin pops, so the stack holds a node for the merged
            // region even when none was spare.
            allocator->freeNodes[++allocator->freeNodeOffset] = nodeIndex;

            // The merged region goes into the bin for its new size, and its neighbour links are
            // restored below.
            uint combinedNodeIndex = InsertNodeIntoBin(allocator, size, offset);

            if (neighborNext != Node.Unused)
            {
                allocator->nodes[combinedNodeIndex].neighborNext = neighborNext;
                allocator->nodes[neighborNext].neighborPrev = combinedNodeIndex;
            }
            if (neighborPrev != Node.Unused)
            {
                allocator->nodes[combinedNodeIndex].neighborPrev = neighborPrev;
                allocator->nodes[neighborPrev].neighborNext = combinedNodeIndex;
            }
        }

        /// <summary>
        /// Pushes a new free node onto the head of its bin list, sets the mask bits when the bin
        /// was empty, and adds its size to freeStorage. It pops a node off the free stack, so the
        /// caller must make sure one is there.
        /// </summary>
        static unsafe uint InsertNodeIntoBin(GraphicsOffsetAllocator* allocator, uint size, uint dataOffset)
        {
            // Rounding down puts the region in a bin whose every size it can hold.
            uint binIndex = SmallFloat.UintToFloatRoundDown(size);
            uint topBinIndex = binIndex >> (int)TopBinsIndexShift;
            uint leafBinIndex = binIndex & LeafBinsIndexMask;

            if (allocator->binIndices[binIndex] == Node.Unused)
            {
                allocator->usedBins[topBinIndex] |= (byte)(1u << (int)leafBinIndex);
                allocator->usedBinsTop |= 1u << (int)topBinIndex;
            }

            uint topNodeIndex = allocator->binIndices[binIndex];
            uint nodeIndex = allocator->freeNodes[allocator->freeNodeOffset--];
            // The new node's next bin link is the old head, and the old head then points back to
            // it.
            allocator->nodes[nodeIndex] = Node.Create(dataOffset, size, topNodeIndex);
            if (topNodeIndex != Node.Unused)
                allocator->nodes[topNodeIndex].binListPrev = nodeIndex;
            allocator->binIndices[binIndex] = nodeIndex;

            allocator->freeStorage += size;
            return nodeIndex;
        }

        /// <summary>
        /// Takes a free node out of its bin list, clears the mask bits if the bin empties, returns
        /// the node to the free stack and subtracts its size from freeStorage.
        /// </summary>
        static unsafe void RemoveNodeFromBin(GraphicsOffsetAllocator* allocator, uint nodeIndex)
        {
            Node* node = &allocator->nodes[nodeIndex];

            // A node with a previous link is in the middle of its list, so only its neighbours are
            // relinked; the bin head and the masks stay as they are.
            if (node->binListPrev != Node.Unused)
            {
                allocator->nodes[node->binListPrev].binListNext = node->binListNext;
                if (node->binListNext != Node.Unused)
                    allocator->nodes[node->binListNext].binListPrev = node->binListPrev;
            }
            else
            {
                // A head node's bin is found again from its size, rounded down as in
                // InsertNodeIntoBin, so it lands on the same binIndices entry.
                uint binIndex = SmallFloat.UintToFloatRoundDown(node->dataSize);
                uint topBinIndex = binIndex >> (int)TopBinsIndexShift;
                uint leafBinIndex = binIndex & LeafBinsIndexMask;

                allocator->binIndices[binIndex] = node->binListNext;
                if (node->binListNext != Node.Unused)
                    allocator->nodes[node->binListNext].binListPrev = Node.Unused;

                if (allocator->binIndices[binIndex] == Node.Unused)
                {
                    allocator->usedBins[topBinIndex] &= (byte)~(1u << (int)leafBinIndex);
                    if (allocator->usedBins[topBinIndex] == 0)
                        allocator->usedBinsTop &= ~(1u << (int)topBinIndex);
                }
            }

            allocator->freeNodes[++allocator->freeNodeOffset] = nodeIndex;
            allocator->freeStorage -= node->dataSize;
        }

        /// <summary>
        /// The largest free region is read from the highest used bin (its lower bound); the
        /// fragmentation is the share of free space outside it.
        /// </summary>
        public static unsafe StorageReport Report(in GraphicsOffsetAllocator allocator)
        {
            // Reads from a local copy of the struct; the copy's pointer fields still reach the
            // same node arrays.
            GraphicsOffsetAllocator copy = allocator;
            uint largestFreeRegion = 0;
            uint freeStorage = 0;

            if (copy.freeNodeOffset > 0)
            {
                freeStorage = copy.freeStorage;
                if (copy.usedBinsTop != 0)
                {
                    // 31 minus the leading zero count is the index of the highest set bit, which
                    // is the highest used top bin and then its highest used leaf.
                    uint topBinIndex = 31 - lzcnt_nonzero(copy.usedBinsTop);
                    uint leafBinIndex = 31 - lzcnt_nonzero(copy.usedBins[topBinIndex]);
                    // The value is the bin's lower bound, so the reported largest region can be
                    // smaller than the true one. E.g. 1000 free with a largest region of 800 gives
                    // 20 percent fragmentation.
                    largestFreeRegion = SmallFloat.FloatToUInt((topBinIndex << (int)TopBinsIndexShift) | leafBinIndex);
                }
            }

            return new StorageReport
            {
                size = copy.size,
                totalFreeSpace = freeStorage,
                largestFreeRegion = largestFreeRegion,
                fragmentationPercentage = freeStorage > 0 ? (1f - (float)largestFreeRegion / freeStorage) * 100f : 0f,
            };
        }

        public static unsafe StorageReportFull ReportFull(in GraphicsOffsetAllocator allocator)
        {
            GraphicsOffsetAllocator copy = allocator;
            StorageReportFull report = default;

            // Walks every bin list and counts its nodes; with no node arrays every count stays 0.
            for (uint i = 0; i < NumLeafBins; i++)
            {
                uint count = 0;
                if (copy.nodes != null)
                {
                    for (uint nodeIndex = copy.binIndices[i]; nodeIndex != Node.Unused; nodeIndex = copy.nodes[nodeIndex].binListNext)
                        count++;
                }

                // Each bin's size is its lower bound, so freeRegionsTotalSize is a lower bound on
                // the free space.
                report.freeRegionsSize[i] = SmallFloat.FloatToUInt(i);
                report.freeRegionsCount[i] = count;
                report.freeRegionsTotalSize += report.freeRegionsSize[i] * count;
                report.freeRegionsTotalCount += count;
            }

            return report;
        }

        /// <summary>
        /// Packs the live allocations of current into next (cleared first) in their offset order.
        /// blocks receives one copy per allocation (offset in current, size, offset in next) and
        /// nextAllocations the new handles at the same indices. False when nothing is allocated or
        /// next cannot hold them.
        /// </summary>
        public static unsafe bool Defragment(in GraphicsOffsetAllocator current, AllocationHandle[] currentAllocations,
            ref GraphicsOffsetAllocator next, AllocationHandle[] nextAllocations,
            DefragmentedBlock[] blocks, DefragmentedBlock[] scratchBlocks, out uint blocksCount)
        {
            blocksCount = 0;
            GraphicsOffsetAllocator source = current;
            if (source.nodes == null)
                return false;

            // The scratch entries carry the allocation index in defragmentedOffset until sorted.
            uint count = 0;
            // Handles with NoSpace in offset or metaData are skipped; scratchBlocks needs room for
            // every other handle.
            for (uint i = 0; i < currentAllocations.Length; i++)
            {
                AllocationHandle handle = currentAllocations[i];
                if (handle.offset == AllocationHandle.NoSpace || handle.metaData == AllocationHandle.NoSpace)
                    continue;
                scratchBlocks[count++] = new DefragmentedBlock
                {
                    offset = handle.offset,
                    size = source.nodes[handle.metaData].dataSize,
                    defragmentedOffset = i,
                };
            }

            if (count == 0)
                return false;

            // Sorting by offset in current means the allocations in next are made in the order
            // they lay in current.
            Array.Sort(scratchBlocks, 0, (int)count, Comparer.Instance);

            // next is cleared and every slot of nextAllocations is set to Invalid, so the slots of
            // skipped handles stay Invalid; nextAllocations needs at least as many slots as
            // currentAllocations.
            Clear(ref next);
            for (uint i = 0; i < nextAllocations.Length; i++)
                nextAllocations[i] = AllocationHandle.Invalid;

            for (uint i = 0; i < count; i++)
            {
                DefragmentedBlock block = scratchBlocks[i];
                AllocationHandle handle = Allocate(ref next, block.size);
                // Returns false partway when next runs out of room; the blocks written so far stay
                // counted in blocksCount, and next keeps the allocations already made.
                if (handle.offset == AllocationHandle.NoSpace)
                    return false;

                // defragmentedOffset still holds the index into currentAllocations here, so the
                // new handle lands at the same index.
                nextAllocations[block.defragmentedOffset] = handle;
                blocks[blocksCount++] = new DefragmentedBlock
                {
                    offset = block.offset,
                    size = block.size,
                    defragmentedOffset = handle.offset,
                };
            }

            return true;
        }

        /// <summary>
        /// Orders blocks by ascending offset in current.
        /// </summary>
        sealed class Comparer : System.Collections.Generic.IComparer<DefragmentedBlock>
        {
            public static readonly Comparer Instance = new Comparer();
            public int Compare(DefragmentedBlock a, DefragmentedBlock b) => a.offset.CompareTo(b.offset);
        }
    }
}
