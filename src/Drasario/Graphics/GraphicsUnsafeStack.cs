/*
 * A growable array of unmanaged values in native memory, used as a stack: values are appended at
 * elementCount, and popping only lowers that count. Each push returns a Handle with the start
 * index and length of the appended range. A Handle stays meaningful after growth, whereas raw
 * pointers into elements do not, because Resize moves the data. Create allocates the array, and
 * Dispose frees it with the same allocator.
 */
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsUnsafeStack<T> where T : unmanaged
    {
        public uint elementMaxCount;
        public uint elementCount;
        public T* elements;

        public Unity.Collections.Allocator allocator;

        /// <summary>
        /// Locates a pushed range by the index of its first element and the number of elements
        /// added.
        /// </summary>
        public struct Handle
        {
            public uint index;
            public uint count;
        }

        public static GraphicsUnsafeStack<T> Create(uint capacity, Unity.Collections.Allocator allocator = Unity.Collections.Allocator.Persistent)
        {
            return new GraphicsUnsafeStack<T>
            {
                elementMaxCount = capacity,
                elementCount = 0,
                elements = GraphicsUnsafeUtility.Malloc<T>(capacity, allocator),

                allocator = allocator
            };
        }

        public static void Dispose(ref GraphicsUnsafeStack<T> stack)
        {
            stack.elementCount = 0;
            stack.elementMaxCount = 0;
            if (stack.elements != null)
            {
                UnsafeUtility.Free(stack.elements, stack.allocator);
                stack.elements = null;
            }
        }

        public static Handle AddElement(ref GraphicsUnsafeStack<T> stack, in T element)
        {
            // Resize if necessary.
            if(stack.elementCount + 1 > stack.elementMaxCount)
                Resize(ref stack, 1);

            Handle h = new Handle
            {
                index = stack.elementCount,
                count = 1
            };
            // elementCount is read into the handle before this post-increment, so the handle
            // points at the slot just written.
            stack.elements[stack.elementCount++] = element;
            return h;
        }

        public static Handle AddElements(ref GraphicsUnsafeStack<T> stack, T* elements, uint count)
        {
            // Resize if necessary.
            if (stack.elementCount + count > stack.elementMaxCount)
                Resize(ref stack, count);

            // Copies count * SizeOf<T> bytes to the current top. With count 0 nothing is copied
            // and the handle has count 0.
            UnsafeUtility.MemCpy(stack.elements + (int)stack.elementCount, elements, count * UnsafeUtility.SizeOf<T>());

            Handle h = new Handle
            {
                index = stack.elementCount,
                count = count
            };
            stack.elementCount += count;

            return h;
        }

        public static void PopElement(ref GraphicsUnsafeStack<T> stack)
        {
            // The signed arithmetic clamps at zero, so popping an empty stack leaves it empty.
            // Memory is never released by popping.
            stack.elementCount = (uint)math.max((int)stack.elementCount - 1, 0);
        }

        public static void PopElements(ref GraphicsUnsafeStack<T> stack, uint count)
        {
            // Popping more than are held also clamps to zero rather than wrapping around.
            stack.elementCount = (uint)math.max((int)stack.elementCount - count, 0);
        }

        public static void Clear(ref GraphicsUnsafeStack<T> stack)
        {
            stack.elementCount = 0;
        }


        // Increase the size of the arrays and copy the previous element in the new array.
        private static void Resize(ref GraphicsUnsafeStack<T> stack, uint addedCount)
        {
            // Doubles the capacity and adds addedCount on top when doubling is not enough.
            // Example: capacity 4 holding 4 and adding 10 gives 8, then 4 + 10 > 8, so 18. A
            // capacity-0 stack adding 1 gets exactly 1.
            uint newCapacity = stack.elementMaxCount * 2;
            if(stack.elementCount + addedCount > newCapacity)
            {
                newCapacity += addedCount;
            }

            T* newElements = GraphicsUnsafeUtility.Malloc<T>(newCapacity, stack.allocator);
            if (stack.elements != null)
            {
                // Only the live elementCount elements are copied; slots above it hold nothing
                // worth keeping.
                UnsafeUtility.MemCpy(newElements, stack.elements, stack.elementCount * UnsafeUtility.SizeOf<T>());
                UnsafeUtility.Free(stack.elements, stack.allocator);
            }

            stack.elements = newElements;
            stack.elementMaxCount = newCapacity;
        }
    }
}
