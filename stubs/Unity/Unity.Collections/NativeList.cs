// Stand-in for Unity.Collections (NativeList<T>): not the package; a growable list whose state lives in an
// UnsafeList<T> in unmanaged memory, so copies of the struct share it, as in the package.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    public unsafe struct NativeList<T> : INativeDisposable, INativeList<T>, IEnumerable<T> where T : unmanaged
    {
        [NativeDisableUnsafePtrRestriction] internal UnsafeList<T>* m_ListData;

        public NativeList(AllocatorManager.AllocatorHandle allocator) : this(1, allocator) { }
        public NativeList(int initialCapacity, AllocatorManager.AllocatorHandle allocator)
        {
            m_ListData = UnsafeList<T>.Create(initialCapacity, allocator);
        }

        public bool IsCreated => m_ListData != null;
        public bool IsEmpty => m_ListData == null || m_ListData->Length == 0;
        public int Length
        {
            get => m_ListData->Length;
            set => m_ListData->Resize(value, NativeArrayOptions.ClearMemory);
        }
        public int Capacity
        {
            get => m_ListData->Capacity;
            set => m_ListData->SetCapacity(value);
        }
        public T this[int index]
        {
            get => m_ListData->ElementAt(index);
            readonly set => m_ListData->ElementAt(index) = value;
        }
        public ref T ElementAt(int index) { return ref m_ListData->ElementAt(index); }

        public void Add(in T value) { m_ListData->Add(in value); }
        public void AddNoResize(T value) { m_ListData->AddNoResize(value); }
        public void AddRange(NativeArray<T> array) { m_ListData->AddRange(array.m_Buffer, array.Length); }
        public void AddRange(void* ptr, int count) { m_ListData->AddRange(ptr, count); }
        public void AddRangeNoResize(void* ptr, int count) { m_ListData->AddRangeNoResize(ptr, count); }
        public void AddRangeNoResize(NativeList<T> list) { m_ListData->AddRangeNoResize(*list.m_ListData); }
        public void InsertRangeWithBeginEnd(int begin, int end) { m_ListData->InsertRangeWithBeginEnd(begin, end); }
        public void InsertRange(int index, int count) { m_ListData->InsertRange(index, count); }
        public void RemoveAt(int index) { m_ListData->RemoveAt(index); }
        public void RemoveRange(int index, int count) { m_ListData->RemoveRange(index, count); }
        public void RemoveAtSwapBack(int index) { m_ListData->RemoveAtSwapBack(index); }
        public void RemoveRangeSwapBack(int index, int count) { m_ListData->RemoveRangeSwapBack(index, count); }
        public void Clear() { m_ListData->Clear(); }
        public void Resize(int length, NativeArrayOptions options) { m_ListData->Resize(length, options); }
        public void ResizeUninitialized(int length) { m_ListData->Resize(length, NativeArrayOptions.UninitializedMemory); }
        public void SetCapacity(int capacity) { m_ListData->SetCapacity(capacity); }

        public NativeArray<T> AsArray() { return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(m_ListData->Ptr, m_ListData->Length, Allocator.None); }
        public NativeArray<T>.ReadOnly AsReadOnly() { return AsArray().AsReadOnly(); }
        public NativeArray<T> ToArray(AllocatorManager.AllocatorHandle allocator) { return m_ListData->ToArray(allocator); }
        public void CopyFrom(in NativeArray<T> other) { m_ListData->CopyFrom(other); }
        public void CopyFrom(in NativeList<T> other) { m_ListData->CopyFrom(*other.m_ListData); }
        public void CopyFrom(in UnsafeList<T> other) { m_ListData->CopyFrom(other); }

        public void Dispose()
        {
            if (m_ListData == null) return;
            if (UnsafeUtility.IsLive(m_ListData)) UnsafeList<T>.Destroy(m_ListData);
            m_ListData = null;
        }
        /// <summary>
        /// This stub completes inputDeps on the calling thread, frees the list at once and returns
        /// a default handle, whereas the package schedules a disposal job after inputDeps and
        /// returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }

        public static implicit operator NativeArray<T>(NativeList<T> nativeList) { return nativeList.AsArray(); }

        public ParallelWriter AsParallelWriter() { return new ParallelWriter(m_ListData); }

        public NativeArray<T>.Enumerator GetEnumerator() { var array = AsArray(); return new NativeArray<T>.Enumerator(ref array); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public struct ParallelWriter
        {
            [NativeDisableUnsafePtrRestriction] public UnsafeList<T>* ListData;
            public readonly void* Ptr => ListData->Ptr;
            internal ParallelWriter(UnsafeList<T>* listData) { ListData = listData; }
            public void AddNoResize(T value) { new UnsafeList<T>.ParallelWriter(ListData).AddNoResize(value); }
            public void AddRangeNoResize(void* ptr, int count) { new UnsafeList<T>.ParallelWriter(ListData).AddRangeNoResize(ptr, count); }
            public void AddRangeNoResize(NativeList<T> list) { AddRangeNoResize(list.m_ListData->Ptr, list.Length); }
        }
    }

    public static unsafe class NativeListExtensions
    {
        public static bool Contains<T, U>(this NativeList<T> list, U value) where T : unmanaged, IEquatable<U> { return NativeArrayExtensions.IndexOf<T, U>(list.m_ListData->Ptr, list.Length, value) != -1; }
        public static int IndexOf<T, U>(this NativeList<T> list, U value) where T : unmanaged, IEquatable<U> { return NativeArrayExtensions.IndexOf<T, U>(list.m_ListData->Ptr, list.Length, value); }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeListUnsafeUtility
    {
        public static T* GetUnsafePtr<T>(this NativeList<T> list) where T : unmanaged { return list.m_ListData->Ptr; }
        public static T* GetUnsafeReadOnlyPtr<T>(this NativeList<T> list) where T : unmanaged { return list.m_ListData->Ptr; }
    }
}
