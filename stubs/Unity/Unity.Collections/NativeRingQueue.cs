// Stand-in for Unity.Collections (NativeRingQueue<T>): not the package; a fixed-capacity ring queue whose state lives
// in unmanaged memory, so copies of the struct share it.
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    public unsafe struct NativeRingQueue<T> : INativeDisposable where T : unmanaged
    {
        struct Header { public T* Ptr; public int Capacity; public int Length; public int Read; public int Write; public Allocator Allocator; }

        [NativeDisableUnsafePtrRestriction] Header* m_Queue;

        public NativeRingQueue(int capacity, AllocatorManager.AllocatorHandle allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));
            m_Queue = (Header*)UnsafeUtility.Malloc(sizeof(Header), 16, allocator.ToAllocator);
            *m_Queue = default;
            m_Queue->Ptr = (T*)UnsafeUtility.Malloc((long)Math.Max(1, capacity) * sizeof(T), UnsafeUtility.AlignOf<T>(), allocator.ToAllocator);
            if (options == NativeArrayOptions.ClearMemory) UnsafeUtility.MemClear(m_Queue->Ptr, (long)Math.Max(1, capacity) * sizeof(T));
            m_Queue->Capacity = capacity;
            m_Queue->Allocator = allocator.ToAllocator;
        }

        public bool IsCreated => m_Queue != null;
        public bool IsEmpty => m_Queue == null || m_Queue->Length == 0;
        public int Length => m_Queue->Length;
        public int Capacity => m_Queue->Capacity;

        public bool TryEnqueue(in T value)
        {
            if (m_Queue->Length >= m_Queue->Capacity) return false;
            m_Queue->Ptr[m_Queue->Write] = value;
            m_Queue->Write = (m_Queue->Write + 1) % m_Queue->Capacity;
            m_Queue->Length++;
            return true;
        }
        public void Enqueue(in T value) { if (!TryEnqueue(value)) throw new InvalidOperationException("Trying to enqueue into full queue."); }
        public bool TryDequeue(out T item)
        {
            if (m_Queue->Length == 0) { item = default; return false; }
            item = m_Queue->Ptr[m_Queue->Read];
            m_Queue->Read = (m_Queue->Read + 1) % m_Queue->Capacity;
            m_Queue->Length--;
            return true;
        }
        public T Dequeue() { if (!TryDequeue(out T item)) throw new InvalidOperationException("Trying to dequeue from an empty queue"); return item; }

        public void Dispose()
        {
            if (m_Queue == null) return;
            if (UnsafeUtility.IsLive(m_Queue))
            {
                Allocator a = m_Queue->Allocator;
                UnsafeUtility.Free(m_Queue->Ptr, a);
                UnsafeUtility.Free(m_Queue, a);
            }
            m_Queue = null;
        }
        /// <summary>
        /// This stub completes inputDeps on the calling thread, frees the buffer at once and
        /// returns a default handle, whereas the package schedules a disposal job after inputDeps
        /// and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }
    }
}
