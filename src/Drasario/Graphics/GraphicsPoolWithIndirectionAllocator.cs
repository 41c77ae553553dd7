/*
 * Wraps a pool allocator with two index tables so the allocated slots can also be walked as a
 * dense list of usedCount entries. indirections maps a dense position to a pool slot index, and
 * indirectionIndices maps a pool slot back to its dense position. Allocate appends the new slot to
 * the end of the dense list. Free moves the last dense entry into the freed position, so positions
 * below usedCount stay filled and GetUsedBatchAt can read them.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsPoolWithIndirectionAllocator<T> where T : unmanaged
    {

        public GraphicsPoolAllocator<T> allocator;
        /// <summary>
        /// Length of the dense list, which is also the next dense position to hand out.
        /// </summary>
        public volatile uint usedCount;
        public uint* indirectionIndices;
        public uint* indirections;
            
        public static GraphicsPoolWithIndirectionAllocator<T> Create(uint count)
        {
            GraphicsPoolWithIndirectionAllocator<T> pool = default;
            pool.allocator = GraphicsPoolAllocator<T>.Create(count);
            pool.usedCount = 0;
            // Both tables hold count entries, one per pool slot, and they are not resized anywhere
            // here.
            pool.indirectionIndices = GraphicsUnsafeUtility.Malloc<uint>(count, Allocator.Persistent);
            pool.indirections = GraphicsUnsafeUtility.Malloc<uint>(count, Allocator.Persistent);
            return pool;
        }

        public static void Dispose(ref GraphicsPoolWithIndirectionAllocator<T> pool)
        {
            GraphicsPoolAllocator<T>.Dispose(ref pool.allocator);
            if (pool.indirections != null)
            {
                UnsafeUtility.Free(pool.indirections, Allocator.Persistent);
                pool.indirections = null;
            }
            if (pool.indirectionIndices != null)
            {
                UnsafeUtility.Free(pool.indirectionIndices, Allocator.Persistent);
                pool.indirectionIndices = null;
            }
            pool.usedCount = 0;
        }

        public static GraphicsIndexAllocator.AllocationHandle Allocate(ref GraphicsPoolWithIndirectionAllocator<T> pool, out T* outPtr)
        {
            GraphicsIndexAllocator.AllocationHandle allocation = GraphicsPoolAllocator<T>.Allocate(ref pool.allocator, out outPtr);
            if (allocation.index != uint.MaxValue)
            {
                // Post-increment hands out the current length as the new dense position: with
                // usedCount 3 the slot is recorded at position 3 and usedCount becomes 4.
                uint usedIndex = pool.usedCount++;
                pool.indirectionIndices[allocation.index] = usedIndex;
                pool.indirections[usedIndex] = allocation.index;
            }
            return allocation;
        }

        public static GraphicsIndexAllocator.AllocationHandle Allocate_Atomic(ref GraphicsPoolWithIndirectionAllocator<T> pool, out T* outPtr)
        {
            GraphicsIndexAllocator.AllocationHandle allocation = GraphicsPoolAllocator<T>.Allocate_Atomic(ref pool.allocator, out outPtr);
            if (allocation.index != uint.MaxValue)
            {
                int index;
                fixed (uint* usedCountPtr = &pool.usedCount)
                {
                    // Interlocked.Increment returns the incremented value, so subtracting one
                    // gives the position this thread claimed; the uint counter is reinterpreted as
                    // int for the call.
                    index = Interlocked.Increment(ref UnsafeUtility.AsRef<int>(usedCountPtr));
                }
                uint newUsedCount = (uint)(index-1);

                pool.indirectionIndices[allocation.index] = newUsedCount;
                pool.indirections[newUsedCount] = allocation.index;
            }
            return allocation;
        }

        public static void Free(ref GraphicsPoolWithIndirectionAllocator<T> pool, GraphicsIndexAllocator.AllocationHandle handle)
        {
            GraphicsPoolAllocator<T>.Free(ref pool.allocator, in handle);

            // Example with dense list [7, 2, 9] and slot 7 freed: usedCount drops to 2, slot 7 sat
            // at position 0, and the last entry is slot 9. Position 0 now holds 9 and slot 9
            // records position 0, leaving [9, 2].
            if (handle.index != uint.MaxValue && handle.index < pool.allocator.allocator.count)
            {
                uint usedIndex = --pool.usedCount;
                uint lastUsedAllocation = pool.indirectionIndices[handle.index];
                uint lastUsedIndex = pool.indirections[usedIndex];

                pool.indirections[lastUsedAllocation] = lastUsedIndex;
                pool.indirectionIndices[lastUsedIndex] = lastUsedAllocation;
            }
        }

        public static T* GetAllocated(in GraphicsPoolWithIndirectionAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle allocation)
        {
            return GraphicsPoolAllocator<T>.GetAllocated(pool.allocator, in allocation);
        }

        public static T* GetMemory(in GraphicsPoolWithIndirectionAllocator<T> pool)
        {
            return pool.allocator.memory;
        }

        public static uint GetMaxCount(in GraphicsPoolWithIndirectionAllocator<T> pool)
        {
            return pool.allocator.allocator.count;
        }

        public static uint AllocatedCount(in GraphicsPoolWithIndirectionAllocator<T> pool)
        {
            return GraphicsPoolAllocator<T>.AllocatedCount(pool.allocator);
        }

        /// <summary>
        /// index is a dense position below usedCount, not a pool slot; the returned handle holds
        /// the pool slot stored at that position.
        /// </summary>
        public static GraphicsIndexAllocator.AllocationHandle GetUsedBatchAt(in GraphicsPoolWithIndirectionAllocator<T> pool, uint index)
        {
            return new GraphicsIndexAllocator.AllocationHandle() { index = pool.indirections[index] };
        }
    }
}
