/*
 * Pairs a managed array with a GraphicsIndexAllocator, so each allocated index selects one slot of
 * the array. The index allocator tracks which slots are free, and the array holds the values.
 * Allocate hands back a reference into the array, but when no index is free it hands back a
 * reference to a shared static fallback, so callers must check the returned handle. Resize grows
 * the index allocator first and then rebuilds the array at the size that allocator reports.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Unity.Burst.CompilerServices;
using Unity.Burst.Intrinsics;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
    public struct GraphicsManagedPoolAllocator<T>
    {
        public GraphicsIndexAllocator allocator;
        public T[] memory;

        /// <summary>
        /// Returned by reference when no index is free; there is one such field per T, shared by
        /// every pool of that T.
        /// </summary>
        static T Default;

        public static unsafe GraphicsManagedPoolAllocator<T> Create(uint count)
        {
            GraphicsManagedPoolAllocator<T> pool = new GraphicsManagedPoolAllocator<T>();
            pool.allocator = GraphicsIndexAllocator.Create(count);
            pool.memory = new T[count];
            return pool;
        }

        public static unsafe ref T Allocate(ref GraphicsManagedPoolAllocator<T> pool, out GraphicsIndexAllocator.AllocationHandle handle)
        {
            // Pins the allocator field so the pointer-based GraphicsIndexAllocator calls update
            // pool.allocator in place rather than a copy.
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                handle = GraphicsIndexAllocator.Allocate(allocator);
                // The handle is Invalid (NoSpace) when the free stack is empty; the out handle is
                // set either way.
                if (handle.index != GraphicsIndexAllocator.AllocationHandle.NoSpace)
                {
                    return ref pool.memory[handle.index];
                }
            }

            return ref Default;
        }

        public static unsafe ref T Allocate_Atomic(ref GraphicsManagedPoolAllocator<T> pool, out GraphicsIndexAllocator.AllocationHandle handle)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                // Only the free-count bookkeeping is interlocked here; the pool must still have
                // room, since nothing grows it on failure.
                handle = GraphicsIndexAllocator.Allocate_Atomic(allocator);
                if (handle.index != GraphicsIndexAllocator.AllocationHandle.NoSpace)
                {
                    return ref pool.memory[handle.index];
                }
            }

            return ref Default;
        }

        public static unsafe void Free(

            ref GraphicsManagedPoolAllocator<T> pool,
            in GraphicsIndexAllocator.AllocationHandle handle)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocator, in handle);
            }
        }

        public static unsafe void Free_Atomic(

            ref GraphicsManagedPoolAllocator<T> pool,
            in GraphicsIndexAllocator.AllocationHandle handle)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                GraphicsIndexAllocator.Free_Atomic(allocator, in handle);
            }
        }

        public static unsafe bool HasSpace(in GraphicsManagedPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                return GraphicsIndexAllocator.HasSpace(allocator);
            }
        }

        public static unsafe void Resize(ref GraphicsManagedPoolAllocator<T> pool, uint newCapacity = 0)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                uint currentSize = allocator->count;
                // Returns 0 when the requested size is not larger than the current count, for
                // example newCapacity 0 on an empty pool (0 * 2 = 0); the array is then left as it
                // is.
                uint size = GraphicsIndexAllocator.Resize(allocator, newCapacity);
                if (size == 0)
                    return;

                T[] newMemory = new T[size];
                // pool.allocator.count already holds the new size here, because Resize updated it
                // through the pointer. Example: count 4 with newCapacity 0 gives size 8, slots
                // 0..3 are copied and 4..7 start as default.
                if (pool.allocator.count > 0 && pool.memory != null)
                {
                    for (uint i = 0; i < currentSize; i++)
                    {
                        newMemory[i] = pool.memory[i];
                    }

                    for (uint i = currentSize; i < size; i++)
                    {
                        newMemory[i] = default(T);
                    }

                    pool.memory = null;
                }
                pool.memory = newMemory;
            }
        }

        public static unsafe uint AllocatedCount(in GraphicsManagedPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                return GraphicsIndexAllocator.AllocatedCount(allocator);
            }
        }

        /// <summary>
        /// The handle must come from a successful Allocate on this pool; the index of an Invalid
        /// handle lies past the array's end and throws.
        /// </summary>
        public static ref T GetAllocated(in GraphicsManagedPoolAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle allocation)
        {
            return ref pool.memory[allocation.index];
        }

        public static unsafe void Dispose(ref GraphicsManagedPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocator = &pool.allocator)
            {
                // Releases the native free-index stack and zeroes the counts, so Create must be
                // called again before the pool is reused.
                GraphicsIndexAllocator.Dispose(allocator);
            }
            pool.memory = null;
        }
    }
}
