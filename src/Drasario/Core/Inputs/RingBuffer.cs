/*
 * Fixed-capacity FIFO guarded by a lock, where writing into a full buffer overwrites the oldest
 * unread item instead of failing.
 */
using System;

namespace Drasario.Core.Inputs
{

    class RingBuffer<T>
    {
        int size;
        T[] data;
        int head;
        int tail;
        object sync;
        public RingBuffer(int size)
        {
            if (size <= 0)
                throw new System.ArgumentException("RingBuffer size must be 1 or greater.");

            //Add plus one so there is space between head and tail since queue is considered full when head = tail.
            this.size = size + 1;
            data = new T[this.size];
            head = 0;
            tail = 0;
            sync = new System.Object();
        }
        public void Enqueue(T value)
        {
            lock (sync)
            {
                if (size > 1)
                {
                    // Writes advance head first, and when head catches tail the oldest item is
                    // dropped; with size 2 (array of 3), enqueuing A, B, C leaves tail on A's
                    // slot, so the next Dequeue returns B.
                    head = (head + 1) % size;

                    if (head == tail)
                        tail = (tail + 1) % size;
                }

                data[head] = value;
            }
        }
        public T Dequeue()
        {
            lock (sync)
            {
                // On an empty buffer tail does not move, so Dequeue returns whatever already sits
                // in the tail slot rather than throwing.
                if (size > 1 && tail != head)
                    tail = (tail + 1) % size;

                return data[tail];
            }
        }
    }
}
