// Stand-in for Unity.Collections.LowLevel.Unsafe (UnsafeHashSet<T>): not the package; the set lives in a managed
// HashSet reached through a GCHandle, so the struct stays unmanaged and its copies share one set.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Collections.LowLevel.Unsafe
{
    public unsafe struct UnsafeHashSet<T> : INativeDisposable, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        internal IntPtr m_Handle;

        /// <summary>
        /// The allocator argument is ignored here, while the package allocates from it. A negative
        /// initialCapacity is taken as zero.
        /// </summary>
        public UnsafeHashSet(int initialCapacity, AllocatorManager.AllocatorHandle allocator)
        {
            m_Handle = ManagedHandles.Alloc(new HashSet<T>(Math.Max(0, initialCapacity)));
        }
        HashSet<T> Set => ManagedHandles.Get<HashSet<T>>(m_Handle, "The hash set");
        public bool IsCreated => m_Handle != IntPtr.Zero;
        public bool IsEmpty => !IsCreated || Set.Count == 0;
        public int Count => Set.Count;
        public int Capacity { get => Math.Max(Set.Count, Set.EnsureCapacity(0)); set => Set.EnsureCapacity(value); }
        public bool Add(T item) { return Set.Add(item); }
        public bool Remove(T item) { return Set.Remove(item); }
        public bool Contains(T item) { return Set.Contains(item); }
        public void Clear() { Set.Clear(); }
        public void UnionWith(UnsafeHashSet<T> other) { Set.UnionWith(other.Set); }
        public void IntersectWith(UnsafeHashSet<T> other) { Set.IntersectWith(other.Set); }
        public NativeArray<T> ToNativeArray(AllocatorManager.AllocatorHandle allocator)
        {
            var a = new NativeArray<T>(Set.Count, allocator.ToAllocator, NativeArrayOptions.UninitializedMemory);
            int i = 0; foreach (var v in Set) a[i++] = v;
            return a;
        }
        public void Dispose() { ManagedHandles.Free(m_Handle); m_Handle = IntPtr.Zero; }
        /// <summary>
        /// Frees at once and returns a default handle. The package schedules a dispose job instead.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }

        public Enumerator GetEnumerator() { var a = new T[Set.Count]; Set.CopyTo(a); return new Enumerator { m_Items = a, m_Index = -1 }; }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public struct Enumerator : IEnumerator<T>
        {
            internal T[] m_Items; internal int m_Index;
            public void Dispose() { }
            public bool MoveNext() => ++m_Index < m_Items.Length;
            public void Reset() => m_Index = -1;
            public T Current => m_Items[m_Index];
            object IEnumerator.Current => Current;
        }
    }
}
