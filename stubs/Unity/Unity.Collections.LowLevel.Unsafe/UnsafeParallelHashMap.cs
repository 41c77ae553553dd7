// Stand-in for Unity.Collections (UnsafeParallelHashMap<TKey, TValue>): not the package; the map lives in a managed Dictionary reached
// through a GCHandle, so the struct stays unmanaged and its copies share one map, as in the package.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Collections.LowLevel.Unsafe
{
    public unsafe struct UnsafeParallelHashMap<TKey, TValue> : INativeDisposable, IEnumerable<KeyValue<TKey, TValue>>
        where TKey : unmanaged, IEquatable<TKey>
        where TValue : unmanaged
    {
        internal IntPtr m_Handle;

        /// <summary>
        /// The allocator argument is ignored and the map lives in managed memory, while Unity
        /// allocates the map from that allocator.
        /// </summary>
        public UnsafeParallelHashMap(int capacity, AllocatorManager.AllocatorHandle allocator)
        {
            m_Handle = HashMapStore<TKey, TValue>.Create(capacity);
        }

        internal HashMapStore<TKey, TValue> Store => HashMapStore<TKey, TValue>.Get(m_Handle);
        public bool IsCreated => m_Handle != IntPtr.Zero;
        public bool IsEmpty => !IsCreated || Store.Map.Count == 0;
        public int Count() { return Store.Map.Count; }
        public int Capacity
        {
            get => Store.Capacity;
            set => Store.SetCapacity(value);
        }
        public TValue this[TKey key]
        {
            get { if (Store.Map.TryGetValue(key, out var v)) return v; throw new ArgumentException($"Key: {key} is not present."); }
            set { Store.Set(key, value); }
        }
        public bool TryAdd(TKey key, TValue item) { return Store.TryAdd(key, item); }
        public void Add(TKey key, TValue item) { if (!Store.TryAdd(key, item)) throw new ArgumentException($"An item with the same key has already been added: {key}"); }
        public bool Remove(TKey key) { return Store.Map.Remove(key); }
        public bool TryGetValue(TKey key, out TValue item) { return Store.Map.TryGetValue(key, out item); }
        public bool ContainsKey(TKey key) { return Store.Map.ContainsKey(key); }
        public void Clear() { Store.Map.Clear(); }
        public NativeArray<TKey> GetKeyArray(AllocatorManager.AllocatorHandle allocator) { return Store.GetKeyArray(allocator); }
        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(AllocatorManager.AllocatorHandle allocator) { return Store.GetKeyValueArrays(allocator); }
        public void Dispose() { HashMapStore<TKey, TValue>.Free(m_Handle); m_Handle = IntPtr.Zero; }
        /// <summary>
        /// Completes inputDeps and frees the map at once, then returns a default handle, unlike
        /// Unity, which schedules a dispose job and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }

        public ParallelWriter AsParallelWriter() { return new ParallelWriter { m_Handle = m_Handle }; }
        public ReadOnly AsReadOnly() { return new ReadOnly { m_Handle = m_Handle }; }

        public Enumerator GetEnumerator() { return new Enumerator(m_Handle); }
        IEnumerator<KeyValue<TKey, TValue>> IEnumerable<KeyValue<TKey, TValue>>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public struct Enumerator : IEnumerator<KeyValue<TKey, TValue>>
        {
            KeyValuePair<TKey, TValue>[] m_Items;
            int m_Index;
            IntPtr m_Handle;
            internal Enumerator(IntPtr handle) { m_Handle = handle; m_Items = HashMapStore<TKey, TValue>.Get(handle).Snapshot(); m_Index = -1; }
            public void Dispose() { }
            public bool MoveNext() { return ++m_Index < m_Items.Length; }
            public void Reset() { m_Index = -1; }
            public KeyValue<TKey, TValue> Current => new KeyValue<TKey, TValue>(m_Handle, m_Items[m_Index].Key);
            object IEnumerator.Current => Current;
        }

        public struct ParallelWriter
        {
            internal IntPtr m_Handle;
            internal int m_ThreadIndex;
            public int ThreadIndex => m_ThreadIndex;
            public int Capacity => HashMapStore<TKey, TValue>.Get(m_Handle).Capacity;
            /// <summary>
            /// Adding past Capacity grows it through HashMapStore.TryAdd, unlike Unity's parallel
            /// writer, which cannot resize and throws once the map is full.
            /// </summary>
            public bool TryAdd(TKey key, TValue item) { var s = HashMapStore<TKey, TValue>.Get(m_Handle); lock (s) return s.TryAdd(key, item); }
            /// <summary>
            /// threadIndexOverride is ignored in this stub, while Unity uses it in place of the
            /// writer's thread index.
            /// </summary>
            public bool TryAdd(TKey key, TValue item, int threadIndexOverride) { return TryAdd(key, item); }
        }

        public struct ReadOnly : IEnumerable<KeyValue<TKey, TValue>>
        {
            internal IntPtr m_Handle;
            internal HashMapStore<TKey, TValue> Store => HashMapStore<TKey, TValue>.Get(m_Handle);
            public bool IsCreated => m_Handle != IntPtr.Zero;
            public bool IsEmpty => !IsCreated || Store.Map.Count == 0;
            public int Count() { return Store.Map.Count; }
            public int Capacity => Store.Capacity;
            public TValue this[TKey key] { get { if (Store.Map.TryGetValue(key, out var v)) return v; throw new ArgumentException($"Key: {key} is not present."); } }
            public bool TryGetValue(TKey key, out TValue item) { return Store.Map.TryGetValue(key, out item); }
            public bool ContainsKey(TKey key) { return Store.Map.ContainsKey(key); }
            public NativeArray<TKey> GetKeyArray(AllocatorManager.AllocatorHandle allocator) { return Store.GetKeyArray(allocator); }
            public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(AllocatorManager.AllocatorHandle allocator) { return Store.GetKeyValueArrays(allocator); }
            public Enumerator GetEnumerator() { return new Enumerator(m_Handle); }
            IEnumerator<KeyValue<TKey, TValue>> IEnumerable<KeyValue<TKey, TValue>>.GetEnumerator() { return GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }
}
