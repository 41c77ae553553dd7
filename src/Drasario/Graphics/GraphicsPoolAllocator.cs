/*
 * Keeps a fixed-capacity block of unmanaged T elements whose slots are handed out by an embedded
 * GraphicsIndexAllocator, so a handle index and an element pointer map one-to-one as memory plus
 * index. Each static method takes the pool by ref or in and pins the embedded index allocator with
 * fixed, so it can pass a pointer to the GraphicsIndexAllocator methods. The pool itself owns and
 * frees the element block. Create must come before any other call, and Dispose releases both
 * parts. Resize grows the index allocator first and then moves the elements into a new block of
 * the returned size.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsPoolAllocator<T> where T : unmanaged
    {
        /// <summary>
        /// Tracks which slots are in use; its count field is read throughout as the pool's
        /// capacity.
        /// </summary>
        public GraphicsIndexAllocator allocator;
        /// <summary>
        /// Size of T in bytes, used to turn a byte offset back into a slot index.
        /// </summary>
        public uint stride;
        public T* memory;
    
        /// <summary>
        /// The element block comes from the persistent allocator and has to be released later
        /// through Dispose.
        /// </summary>
        public static GraphicsPoolAllocator<T> Create(uint count)
        {
            GraphicsPoolAllocator<T> pool = default;
            pool.allocator = GraphicsIndexAllocator.Create(count);
            pool.stride = (uint)UnsafeUtility.SizeOf<T>();
            pool.memory = GraphicsUnsafeUtility.Malloc<T>(count, Allocator.Persistent);
            return pool;
        }
    
        public static void Dispose(ref GraphicsPoolAllocator<T> pool)
        {
            // The allocator field is pinned so its address stays put while the index allocator
            // works through a pointer; the same pattern repeats in the methods below.
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Dispose(allocatorPtr);
            }
            // Setting memory to null after the free means a second Dispose skips this free.
            if(pool.memory != null)
            {
                UnsafeUtility.Free(pool.memory, Allocator.Persistent);
                pool.memory = null;
            }
            pool.stride = 0;
        }
    
        public static GraphicsIndexAllocator.AllocationHandle Allocate(ref GraphicsPoolAllocator<T> pool, out T* outPtr)
        {
            outPtr = null;
            GraphicsIndexAllocator.AllocationHandle allocation;
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                allocation = GraphicsIndexAllocator.Allocate(allocatorPtr);
                // An index of uint.MaxValue marks a handle with no slot, and outPtr then stays
                // null.
                if(allocation.index < uint.MaxValue)
                {
                    outPtr = pool.memory + allocation.index;
                }
            }
            return allocation;
        }

        /// <summary>
        /// Same as Allocate, but slot claiming goes through the index allocator's atomic path;
        /// writes through outPtr are not synchronised here.
        /// </summary>
        public static GraphicsIndexAllocator.AllocationHandle Allocate_Atomic(ref GraphicsPoolAllocator<T> pool, out T* outPtr)
        {
            outPtr = null;
            GraphicsIndexAllocator.AllocationHandle allocation;
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                allocation = GraphicsIndexAllocator.Allocate_Atomic(allocatorPtr);
                if(allocation.index < uint.MaxValue)
                {
                    outPtr = pool.memory + allocation.index;
                }
            }
            return allocation;
        }
    
        /// <summary>
        /// Pointer-only variant that returns null when no slot was given; the handle can be
        /// recovered later with GetAllocationHandle, or the slot freed by pointer.
        /// </summary>
        public static T* Allocate(ref GraphicsPoolAllocator<T> pool)
        {
            T* outPtr = null;
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.AllocationHandle allocation = GraphicsIndexAllocator.Allocate(allocatorPtr);
                if(allocation.index < uint.MaxValue)
                {
                    outPtr = pool.memory + allocation.index;
                }
            }
            return outPtr;
        }

        public static T* Allocate_Atomic(ref GraphicsPoolAllocator<T> pool)
        {
            T* outPtr = null;
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.AllocationHandle allocation = GraphicsIndexAllocator.Allocate_Atomic(allocatorPtr);
                if(allocation.index < uint.MaxValue)
                {
                    outPtr = pool.memory + allocation.index;
                }
            }
            return outPtr;
        }
    
        public static void Free(ref GraphicsPoolAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocatorPtr, in handle);
            }
        }

        public static void Free_Atomic(ref GraphicsPoolAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle handle)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Free_Atomic(allocatorPtr, in handle);
            }
        }
    
        /// <summary>
        /// Recovers the slot index by dividing the pointer's byte offset by stride: with a 16-byte
        /// T, a pointer 48 bytes past memory gives index 3. The pointer must point into this pool's
        /// current block.
        /// </summary>
        public static GraphicsIndexAllocator.AllocationHandle GetAllocationHandle(in GraphicsPoolAllocator<T> pool, T* ptr)
        {
            uint index = (uint)((byte*)ptr - (byte*)pool.memory);
            return new GraphicsIndexAllocator.AllocationHandle()
            {
                index = index / pool.stride
            };
        }
    
        /// <summary>
        /// Converts the pointer to a handle first, so pointers obtained before a Resize point into
        /// the old block and must not be passed here.
        /// </summary>
        public static void Free(ref GraphicsPoolAllocator<T> pool, T* ptr)
        {
            GraphicsIndexAllocator.AllocationHandle handle = GetAllocationHandle(pool, ptr);
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Free(allocatorPtr, in handle);
            }
        }
    
        public static bool HasSpace(in GraphicsPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                return GraphicsIndexAllocator.HasSpace(allocatorPtr);
            }
        }
    
        public static uint AllocatedCount(in GraphicsPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                return GraphicsIndexAllocator.AllocatedCount(allocatorPtr);
            }
        }
    
        
        /// <summary>
        /// Returns the slot address without checking that the handle is in range or allocated.
        /// </summary>
        public static T* GetAllocated(in GraphicsPoolAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle allocation)
        {
            return pool.memory + allocation.index;
        }
    
        /// <summary>
        /// Checks only that the index is below capacity, not that the slot is currently allocated;
        /// element is written only on success.
        /// </summary>
        public static bool TryGetAllocated(in GraphicsPoolAllocator<T> pool, in GraphicsIndexAllocator.AllocationHandle allocation, T** element)
        {
            bool result = false;
            if(allocation.index < pool.allocator.count)
            {
                *element = pool.memory + allocation.index;
                result = true;
            }
            return result;
        }
    
        public static T* GetMemory(in GraphicsPoolAllocator<T> pool)
        {
            return pool.memory;
        }
    
        public static uint GetMaxCount(in GraphicsPoolAllocator<T> pool)
        {
            return pool.allocator.count;
        }
    
        /// <summary>
        /// The index allocator chooses the new count, and newCapacity 0 is passed straight through
        /// to it. A returned count of zero means no growth and leaves the block as it is.
        /// </summary>
        public static void Resize(ref GraphicsPoolAllocator<T> pool, uint newCapacity = 0)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                uint originalCount = pool.allocator.count;
                uint newCount = GraphicsIndexAllocator.Resize(allocatorPtr, newCapacity);
                if (newCount == 0)
                    return;
            
                T* temp = GraphicsUnsafeUtility.Malloc<T>(newCount, Allocator.Persistent);
                // Old contents are copied only when an old block exists; on that path the slots
                // past the old count are zeroed so new slots start cleared.
                if (pool.allocator.count > 0 && pool.stride > 0 && pool.memory != null)
                {
                    UnsafeUtility.MemCpy(temp, pool.memory, originalCount * pool.stride);
                    UnsafeUtility.MemClear(temp + originalCount,pool.stride * (newCount - originalCount));
                    UnsafeUtility.Free(pool.memory, Allocator.Persistent);
                }
                // Any pointer previously returned by this pool now points into freed memory.
                pool.memory = temp;
            }
        }

        /// <summary>
        /// Resets only the index allocator; the element memory keeps its old bytes.
        /// </summary>
        public static void Clear(ref GraphicsPoolAllocator<T> pool)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                GraphicsIndexAllocator.Clear(allocatorPtr);
            }
        }

        public static bool CheckAllocation(in GraphicsPoolAllocator<T> pool, GraphicsIndexAllocator.AllocationHandle allocation)
        {
            fixed (GraphicsIndexAllocator* allocatorPtr = &pool.allocator)
            {
                return GraphicsIndexAllocator.CheckAllocation(allocatorPtr, allocation);
            }
        }
    }
}
