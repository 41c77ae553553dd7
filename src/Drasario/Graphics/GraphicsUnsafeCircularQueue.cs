/*
 * Implements a growable ring buffer of unmanaged T in one allocated block. EndQueue hands out the
 * slot at head and advances it, DeQueue advances tail past the oldest element, and Peek reads the
 * slot at tail. Both indices wrap modulo maxCount, and head equal to tail means the queue is
 * empty. Because of that, EndQueue grows the block before the last free slot would be used. Resize
 * unrolls the live elements to the front of the new block, so the wrap point starts over.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public unsafe struct GraphicsUnsafeCircularQueue<T> where T : unmanaged
    {
        /// <summary>
        /// Smallest capacity Create accepts; Resize also falls back to it when starting from zero
        /// capacity.
        /// </summary>
        const int MinCapacity = 32;

        public uint maxCount;
        public T* elements;
        public uint tail;
        public uint head;
        public Allocator allocator;

        public static GraphicsUnsafeCircularQueue<T> Create(uint maxCount, Allocator allocator = Allocator.Persistent)
        {
            GraphicsUnsafeCircularQueue<T> queue = default;
            // Requests below 32 are raised to 32.
            queue.maxCount = math.max(MinCapacity, maxCount);
            queue.tail = 0;
            queue.head = 0;
            queue.allocator = allocator;
            queue.elements = GraphicsUnsafeUtility.Malloc<T>(queue.maxCount, allocator);
            return queue;
        }

        public static GraphicsUnsafeCircularQueue<T> Create(Allocator allocator = Allocator.Persistent)
        {
            return Create(MinCapacity, allocator);
        }

        public static void Dispose(ref GraphicsUnsafeCircularQueue<T> queue)
        {
            if (queue.elements != null)
                UnsafeUtility.Free(queue.elements, queue.allocator);
            // Resetting maxCount and allocator lets a later Resize rebuild the queue with a fresh
            // persistent block.
            queue.elements = null;
            queue.tail = 0;
            queue.head = 0;
            queue.maxCount = 0;
            queue.allocator = Allocator.Invalid;
        }

        public static T* EndQueue(ref GraphicsUnsafeCircularQueue<T> queue)
        {
            // One slot is kept free so a full queue never reaches head == tail: with maxCount 32
            // and 31 queued, Count + 1 is 32 and the block first doubles to 64.
            if(Count(queue) + 1 >= queue.maxCount)
                Resize(ref queue, 0);

            // The caller writes the new element through the returned pointer, which stays valid
            // only until the next resize.
            T* element = queue.elements + queue.head;
            queue.head = (queue.head + 1) % queue.maxCount;
            return element;
        }

        public static bool DeQueue(ref GraphicsUnsafeCircularQueue<T> queue)
        {
            if (Count(queue) == 0)
                return false;

            // The dequeued slot is not cleared; its bytes stay until they are overwritten.
            queue.tail = (queue.tail + 1) % queue.maxCount;
            return true;
        }

        public static T* Peek(ref GraphicsUnsafeCircularQueue<T> queue)
        {
            T* element = null;
            if (Count(queue) > 0)
            {
                element = queue.elements + queue.tail;
            }
            return element;
        }

        public static uint Resize(ref GraphicsUnsafeCircularQueue<T> queue, uint newCapacity = 0)
        {
            // newCapacity 0 asks for double the current size; a queue with maxCount 0, as after
            // Dispose, gets MinCapacity.
            uint resizedCapacity = newCapacity != 0 ? newCapacity : (queue.maxCount * 2);
            if (resizedCapacity == 0)
                resizedCapacity = MinCapacity;

            // A request that would shrink the block or keep its size returns 0 and leaves the
            // queue untouched.
            if (resizedCapacity == 0 || resizedCapacity <= queue.maxCount)
                return 0;

            // A disposed queue has an Invalid allocator, so it falls back to Persistent.
            queue.allocator = queue.allocator == Allocator.Invalid ? Allocator.Persistent : queue.allocator;
            T* resizedElements = GraphicsUnsafeUtility.Malloc<T>(resizedCapacity, queue.allocator);
            uint count = Count(queue);
            if (queue.elements != null)
            {
                // Copies the run from tail to the block end, then the wrapped run from the block
                // start: maxCount 32, tail 30 and head 5 give count 7, firstRun 2 and a second run
                // of 5.
                uint firstRun = math.min(count, queue.maxCount - queue.tail);
                if (firstRun > 0)
                {
                    UnsafeUtility.MemCpy(resizedElements, queue.elements + queue.tail,
                        firstRun * UnsafeUtility.SizeOf<T>());
                }
                if (count > firstRun)
                {
                    UnsafeUtility.MemCpy(resizedElements + firstRun, queue.elements,
                        (count - firstRun) * UnsafeUtility.SizeOf<T>());
                }
                UnsafeUtility.Free(queue.elements, queue.allocator);
            }

            // After unrolling, the elements sit at 0..count-1, so head
            // points just past them.
            queue.head = count;
            queue.tail = 0;
            queue.maxCount = resizedCapacity;
            queue.elements = resizedElements;
            return resizedCapacity;
        }

        public static uint Count(in GraphicsUnsafeCircularQueue<T> queue)
        {
            // Counts the distance from tail to head, wrapping around the end of the block when
            // head has wrapped past tail.
            return queue.head >= queue.tail ? queue.head - queue.tail : queue.maxCount - queue.tail + queue.head;
        }

        public static void Clear(ref GraphicsUnsafeCircularQueue<T> queue)
        {
            queue.tail = 0;
            queue.head = 0;
        }
    }
}
