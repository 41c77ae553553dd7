// Stand-in for Unity.Collections (NativeQueue<T>): not the package; the queue lives in a managed Queue reached
// through a GCHandle, so the struct stays unmanaged and its copies share one queue.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Jobs;

namespace Unity.Collections
{
    public unsafe struct NativeQueue<T> : INativeDisposable where T : unmanaged
    {
        internal IntPtr m_Handle;

        /// <summary>
        /// This stub ignores the allocator and keeps items in a managed Queue, whereas the package
        /// allocates its storage with the given allocator.
        /// </summary>
        public NativeQueue(AllocatorManager.AllocatorHandle allocator) { m_Handle = ManagedHandles.Alloc(new Queue<T>()); }
        Queue<T> Q => ManagedHandles.Get<Queue<T>>(m_Handle, "The queue");
        public bool IsCreated => m_Handle != IntPtr.Zero;
        public int Count => Q.Count;
        public bool IsEmpty() { return !IsCreated || Q.Count == 0; }
        public void Enqueue(T value) { Q.Enqueue(value); }
        public T Dequeue() { return Q.Dequeue(); }
        public bool TryDequeue(out T item) { return Q.TryDequeue(out item); }
        public T Peek() { return Q.Peek(); }
        public void Clear() { Q.Clear(); }
        public NativeArray<T> ToArray(AllocatorManager.AllocatorHandle allocator)
        {
            var a = new NativeArray<T>(Q.Count, allocator.ToAllocator, NativeArrayOptions.UninitializedMemory);
            int i = 0; foreach (var v in Q) a[i++] = v;
            return a;
        }
        public void Dispose() { ManagedHandles.Free(m_Handle); m_Handle = IntPtr.Zero; }
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }
        public ParallelWriter AsParallelWriter() { return new ParallelWriter { m_Handle = m_Handle }; }

        public struct ParallelWriter
        {
            internal IntPtr m_Handle;
            public void Enqueue(T value) { var q = ManagedHandles.Get<Queue<T>>(m_Handle, "The queue"); lock (q) q.Enqueue(value); }
        }
    }
}
