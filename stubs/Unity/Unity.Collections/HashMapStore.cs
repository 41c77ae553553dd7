// Stand-in for Unity.Collections (hash map storage, KeyValue, KVPair, NativeKeyValueArrays): not the package;
// the managed Dictionary behind the hash-map stand-ins, reached through a GCHandle.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    internal sealed class HashMapStore<TKey, TValue> where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        public readonly Dictionary<TKey, TValue> Map;
        public int Capacity;
        HashMapStore(int capacity) { Capacity = Math.Max(capacity, 0); Map = new Dictionary<TKey, TValue>(Capacity); }

        public static IntPtr Create(int capacity) { return ManagedHandles.Alloc(new HashMapStore<TKey, TValue>(capacity)); }
        public static HashMapStore<TKey, TValue> Get(IntPtr handle) { return ManagedHandles.Get<HashMapStore<TKey, TValue>>(handle, "The hash map"); }
        public static void Free(IntPtr handle) { ManagedHandles.Free(handle); }

        public void SetCapacity(int capacity) { if (capacity < Map.Count) throw new ArgumentOutOfRangeException(nameof(capacity)); Capacity = capacity; }
        public bool TryAdd(TKey key, TValue value)
        {
            if (!Map.TryAdd(key, value)) return false;
            if (Map.Count > Capacity) Capacity = Math.Max(Map.Count, Capacity * 2);
            return true;
        }
        public void Set(TKey key, TValue value) { Map[key] = value; if (Map.Count > Capacity) Capacity = Math.Max(Map.Count, Capacity * 2); }
        public KeyValuePair<TKey, TValue>[] Snapshot() { var a = new KeyValuePair<TKey, TValue>[Map.Count]; int i = 0; foreach (var kv in Map) a[i++] = kv; return a; }
        public NativeArray<TKey> GetKeyArray(AllocatorManager.AllocatorHandle allocator)
        {
            var a = new NativeArray<TKey>(Map.Count, allocator.ToAllocator, NativeArrayOptions.UninitializedMemory);
            int i = 0; foreach (var k in Map.Keys) a[i++] = k;
            return a;
        }
        public NativeKeyValueArrays<TKey, TValue> GetKeyValueArrays(AllocatorManager.AllocatorHandle allocator)
        {
            var r = new NativeKeyValueArrays<TKey, TValue>(Map.Count, allocator, NativeArrayOptions.UninitializedMemory);
            int i = 0;
            foreach (var kv in Map) { r.Keys[i] = kv.Key; r.Values[i] = kv.Value; i++; }
            return r;
        }
    }

    public struct KeyValue<TKey, TValue> where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        readonly IntPtr m_Handle;
        readonly TKey m_Key;
        internal KeyValue(IntPtr handle, TKey key) { m_Handle = handle; m_Key = key; }
        public TKey Key => m_Key;
        /// <summary>The value stored in the map for this key; writing it writes the map.</summary>
        public ref TValue Value => ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(HashMapStore<TKey, TValue>.Get(m_Handle).Map, m_Key);
    }

    public struct KVPair<TKey, TValue> where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        readonly IntPtr m_Handle;
        readonly TKey m_Key;
        internal KVPair(IntPtr handle, TKey key) { m_Handle = handle; m_Key = key; }
        public TKey Key => m_Key;
        /// <summary>The value stored in the map for this key; writing it writes the map.</summary>
        public ref TValue Value => ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrNullRef(HashMapStore<TKey, TValue>.Get(m_Handle).Map, m_Key);
    }

    public struct NativeKeyValueArrays<TKey, TValue> : INativeDisposable where TKey : unmanaged where TValue : unmanaged
    {
        public NativeArray<TKey> Keys;
        public NativeArray<TValue> Values;
        public int Length => Keys.Length;
        public NativeKeyValueArrays(int length, AllocatorManager.AllocatorHandle allocator, NativeArrayOptions options)
        {
            Keys = new NativeArray<TKey>(length, allocator.ToAllocator, options);
            Values = new NativeArray<TValue>(length, allocator.ToAllocator, options);
        }
        public void Dispose() { Keys.Dispose(); Values.Dispose(); }
        /// <summary>
        /// Completes inputDeps and frees both arrays at once, then returns a default handle, where
        /// Unity schedules a dispose job.
        /// </summary>
        public Unity.Jobs.JobHandle Dispose(Unity.Jobs.JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }
    }
}
