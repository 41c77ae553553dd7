using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Common
{
    /// <summary>
    /// Allocation and release for BlockAllocator: sizes are rounded up to whole blocks, the first
    /// free range that fits is used (first fit), and a freed range is merged with its free
    /// neighbours. availableSpaces stays sorted by block index.
    /// </summary>
    unsafe public partial struct BlockAllocator
    {
        /// <summary>
        /// Returns null when no free range holds the blocks asked for.
        /// </summary>
        public static void* Alloc(ref BlockAllocator allocator, int lengthInBytes)
        {
            int blocksNeeded = (lengthInBytes + allocator.blockSizeInBytes - 1) / allocator.blockSizeInBytes;
            if (blocksNeeded <= 0)
                blocksNeeded = 1;

            for (int i = 0; i < allocator.availableSpaceCount; i++)
            {
                AllocSpace space = allocator.availableSpaces[i];
                if (space.blockCount < blocksNeeded)
                    continue;

                // Takes the front of the free range; a range used up entirely leaves the table.
                if (space.blockCount == blocksNeeded)
                {
                    for (int j = i; j < allocator.availableSpaceCount - 1; j++)
                        allocator.availableSpaces[j] = allocator.availableSpaces[j + 1];
                    allocator.availableSpaceCount--;
                }
                else
                {
                    allocator.availableSpaces[i].blockIndex += blocksNeeded;
                    allocator.availableSpaces[i].blockCount -= blocksNeeded;
                }

                byte* address = allocator.heap + (long)space.blockIndex * allocator.blockSizeInBytes;
                int reserved = allocator.reservedAddressCount++;
                allocator.reservedAddresses[reserved] = (ulong)address;
                allocator.reservedSpaces[reserved] = new AllocSpace { blockIndex = space.blockIndex, blockCount = blocksNeeded };
                return address;
            }
            return null;
        }

        /// <summary>
        /// An address that Alloc did not hand out (or already freed) is ignored.
        /// </summary>
        public static void Free(ref BlockAllocator allocator, void* address)
        {
            int reserved = -1;
            for (int i = 0; i < allocator.reservedAddressCount; i++)
            {
                if (allocator.reservedAddresses[i] == (ulong)address)
                {
                    reserved = i;
                    break;
                }
            }
            if (reserved < 0)
                return;

            AllocSpace freed = allocator.reservedSpaces[reserved];
            int last = --allocator.reservedAddressCount;
            allocator.reservedAddresses[reserved] = allocator.reservedAddresses[last];
            allocator.reservedSpaces[reserved] = allocator.reservedSpaces[last];

            // Insertion point keeps the table sorted by block index.
            int insert = 0;
            while (insert < allocator.availableSpaceCount && allocator.availableSpaces[insert].blockIndex < freed.blockIndex)
                insert++;

            bool joinsPrevious = insert > 0 &&
                allocator.availableSpaces[insert - 1].blockIndex + allocator.availableSpaces[insert - 1].blockCount == freed.blockIndex;
            bool joinsNext = insert < allocator.availableSpaceCount &&
                freed.blockIndex + freed.blockCount == allocator.availableSpaces[insert].blockIndex;

            if (joinsPrevious && joinsNext)
            {
                allocator.availableSpaces[insert - 1].blockCount += freed.blockCount + allocator.availableSpaces[insert].blockCount;
                for (int j = insert; j < allocator.availableSpaceCount - 1; j++)
                    allocator.availableSpaces[j] = allocator.availableSpaces[j + 1];
                allocator.availableSpaceCount--;
            }
            else if (joinsPrevious)
            {
                allocator.availableSpaces[insert - 1].blockCount += freed.blockCount;
            }
            else if (joinsNext)
            {
                allocator.availableSpaces[insert].blockIndex = freed.blockIndex;
                allocator.availableSpaces[insert].blockCount += freed.blockCount;
            }
            else
            {
                for (int j = allocator.availableSpaceCount; j > insert; j--)
                    allocator.availableSpaces[j] = allocator.availableSpaces[j - 1];
                allocator.availableSpaces[insert] = freed;
                allocator.availableSpaceCount++;
            }
        }
    }
}
