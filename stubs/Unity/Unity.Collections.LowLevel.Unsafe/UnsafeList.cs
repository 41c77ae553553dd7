// Stand-in for Unity.Collections.LowLevel.Unsafe (UnsafeList<T>): not the package; a growable list in unmanaged
// memory with the same fields (Ptr, m_length, m_capacity, Allocator) and members as the package's.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections.LowLevel.Unsafe
{
    public unsafe struct UnsafeList<T> : INativeDisposable, INativeList<T>, IEnumerable<T> where T : unmanaged
    {
        [NativeDisableUnsafePtrRestriction] public T* Ptr;
        public int m_length;
        public int m_capacity;
        public AllocatorManager.AllocatorHandle Allocator;

        public UnsafeList(T* ptr, int length) { Ptr = ptr; m_length = length; m_capacity = length; Allocator = Collections.Allocator.None; }
        public UnsafeList(int initialCapacity, AllocatorManager.AllocatorHandle allocator, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)
        {
            Ptr = null; m_length = 0; m_capacity = 0; Allocator = allocator;
            if (initialCapacity > 0) SetCapacity(initialCapacity);
            if (options == NativeArrayOptions.ClearMemory && Ptr != null) UnsafeUtility.MemClear(Ptr, (long)m_capacity * sizeof(T));
        }

        public static UnsafeList<T>* Create(int initialCapacity, AllocatorManager.AllocatorHandle allocator, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)
        {
            var list = (UnsafeList<T>*)UnsafeUtility.Malloc(sizeof(UnsafeList<T>), 16, allocator.ToAllocator);
            *list = new UnsafeList<T>(initialCapacity, allocator, options);
            return list;
        }
        public static void Destroy(UnsafeList<T>* listData)
        {
            var allocator = listData->Allocator;
            listData->Dispose();
            UnsafeUtility.Free(listData, allocator.ToAllocator);
        }

        public bool IsCreated => Ptr != null;
        public bool IsEmpty => !IsCreated || m_length == 0;
        public int Length
        {
            get => m_length;
            set { if (value > m_capacity) SetCapacity(value); m_length = value; }
        }
        public int Capacity
        {
            get => m_capacity;
            set => SetCapacity(value);
        }

        public ref T this[int index]
        {
            get { CheckIndex(index); return ref Ptr[index]; }
        }
        T INativeList<T>.this[int index] { get => ElementAt(index); set => ElementAt(index) = value; }
        public ref T ElementAt(int index) { CheckIndex(index); return ref Ptr[index]; }
        /// <summary>
        /// This check runs in every build. The package checks bounds only when collection checks
        /// are enabled.
        /// </summary>
        void CheckIndex(int index) { if ((uint)index >= (uint)m_length) throw new IndexOutOfRangeException($"Index {index} is out of range in UnsafeList of '{m_length}' Length."); }

        public void SetCapacity(int capacity)
        {
            if (capacity < m_length) capacity = m_length;
            if (capacity == m_capacity) return;
            T* newPtr = null;
            if (capacity > 0)
            {
                newPtr = (T*)UnsafeUtility.Malloc((long)capacity * sizeof(T), UnsafeUtility.AlignOf<T>(), Allocator.ToAllocator);
                if (Ptr != null && m_length > 0) UnsafeUtility.MemCpy(newPtr, Ptr, (long)m_length * sizeof(T));
            }
            if (Ptr != null && Allocator.ToAllocator > Collections.Allocator.None) UnsafeUtility.Free(Ptr, Allocator.ToAllocator);
            Ptr = newPtr;
            m_capacity = capacity;
        }
        void Grow(int needed)
        {
            if (needed <= m_capacity) return;
            int cap = Math.Max(Math.Max(needed, m_capacity * 2), 64 / Math.Max(1, sizeof(T)));
            SetCapacity(cap);
        }
        public void Resize(int length, NativeArrayOptions options = NativeArrayOptions.UninitializedMemory)
        {
            int old = m_length;
            if (length > m_capacity) SetCapacity(length);
            m_length = length;
            if (options == NativeArrayOptions.ClearMemory && length > old) UnsafeUtility.MemClear(Ptr + old, (long)(length - old) * sizeof(T));
        }
        public void Clear() { m_length = 0; }

        public void Add(in T value) { Grow(m_length + 1); Ptr[m_length++] = value; }
        /// <summary>
        /// Throws on a full list in every build. The package checks capacity here only when
        /// collection checks are enabled.
        /// </summary>
        public void AddNoResize(T value) { if (m_length >= m_capacity) throw new InvalidOperationException("AddNoResize: list is full"); Ptr[m_length++] = value; }
        public void AddRange(void* ptr, int count) { if (count <= 0) return; Grow(m_length + count); UnsafeUtility.MemCpy(Ptr + m_length, ptr, (long)count * sizeof(T)); m_length += count; }
        public void AddRange(UnsafeList<T> list) { AddRange(list.Ptr, list.Length); }
        public void AddRangeNoResize(void* ptr, int count) { if (m_length + count > m_capacity) throw new InvalidOperationException("AddRangeNoResize: list is full"); AddRange(ptr, count); }
        public void AddRangeNoResize(UnsafeList<T> list) { AddRangeNoResize(list.Ptr, list.Length); }
        public void InsertRangeWithBeginEnd(int begin, int end)
        {
            int items = end - begin; if (items < 1) return;
            int oldLength = m_length;
            Resize(m_length + items);
            UnsafeUtility.MemMove(Ptr + end, Ptr + begin, (long)(oldLength - begin) * sizeof(T));
        }
        public void InsertRange(int index, int count) { InsertRangeWithBeginEnd(index, index + count); }
        public void RemoveAt(int index) { RemoveRange(index, 1); }
        public void RemoveRange(int index, int count)
        {
            if (count <= 0) return;
            if (index < 0 || index + count > m_length) throw new ArgumentOutOfRangeException(nameof(index));
            UnsafeUtility.MemMove(Ptr + index, Ptr + index + count, (long)(m_length - index - count) * sizeof(T));
            m_length -= count;
        }
        public void RemoveAtSwapBack(int index) { RemoveRangeSwapBack(index, 1); }
        public void RemoveRangeSwapBack(int index, int count)
        {
            if (count <= 0) return;
            if (index < 0 || index + count > m_length) throw new ArgumentOutOfRangeException(nameof(index));
            int copyFrom = Math.Max(m_length - count, index + count);
            UnsafeUtility.MemCpy(Ptr + index, Ptr + copyFrom, (long)(m_length - copyFrom) * sizeof(T));
            m_length -= count;
        }
        public void CopyFrom(in UnsafeList<T> other) { Resize(other.Length); if (other.Length > 0) UnsafeUtility.MemCpy(Ptr, other.Ptr, (long)other.Length * sizeof(T)); }
        public void CopyFrom(in NativeArray<T> other) { Resize(other.Length); if (other.Length > 0) UnsafeUtility.MemCpy(Ptr, other.m_Buffer, (long)other.Length * sizeof(T)); }

        public void Dispose()
        {
            if (Ptr != null && Allocator.ToAllocator > Collections.Allocator.None) UnsafeUtility.Free(Ptr, Allocator.ToAllocator);
            Ptr = null; m_length = 0; m_capacity = 0;
        }
        /// <summary>
        /// Completes inputDeps, frees at once and returns a default handle. The package schedules a
        /// dispose job and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }

        public NativeArray<T> AsNativeArray() { return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(Ptr, m_length, Collections.Allocator.None); }
        public NativeArray<T> ToArray(AllocatorManager.AllocatorHandle allocator)
        {
            var a = new NativeArray<T>(m_length, allocator.ToAllocator, NativeArrayOptions.UninitializedMemory);
            if (m_length > 0) UnsafeUtility.MemCpy(a.m_Buffer, Ptr, (long)m_length * sizeof(T));
            return a;
        }

        public ReadOnly AsReadOnly() { return new ReadOnly(Ptr, m_length); }
        public ParallelWriter AsParallelWriter() { fixed (UnsafeList<T>* p = &this) return new ParallelWriter(p); }

        public Enumerator GetEnumerator() { return new Enumerator { m_Ptr = Ptr, m_Length = m_length, m_Index = -1 }; }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public struct Enumerator : IEnumerator<T>
        {
            internal T* m_Ptr; internal int m_Length; internal int m_Index;
            public void Dispose() { }
            public bool MoveNext() => ++m_Index < m_Length;
            public void Reset() => m_Index = -1;
            public T Current => m_Ptr[m_Index];
            object IEnumerator.Current => Current;
        }

        public struct ReadOnly : IEnumerable<T>
        {
            public readonly T* Ptr;
            public readonly int Length;
            internal ReadOnly(T* ptr, int length) { Ptr = ptr; Length = length; }
            public bool IsCreated => Ptr != null;
            public bool IsEmpty => !IsCreated || Length == 0;
            public T this[int index] => Ptr[index];
            public Enumerator GetEnumerator() { return new Enumerator { m_Ptr = Ptr, m_Length = Length, m_Index = -1 }; }
            IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }

        public struct ParallelWriter
        {
            public readonly void* Ptr => ListData->Ptr;
            [NativeDisableUnsafePtrRestriction] public UnsafeList<T>* ListData;
            internal ParallelWriter(UnsafeList<T>* listData) { ListData = listData; }
            public void AddNoResize(T value)
            {
                int idx = System.Threading.Interlocked.Increment(ref ListData->m_length) - 1;
                // On overflow this rolls the length back and throws, in every build. The package
                // checks capacity here only when collection checks are enabled.
                if (idx >= ListData->m_capacity) { System.Threading.Interlocked.Decrement(ref ListData->m_length); throw new InvalidOperationException("AddNoResize: list is full"); }
                ListData->Ptr[idx] = value;
            }
            public void AddRangeNoResize(void* ptr, int count)
            {
                int idx = System.Threading.Interlocked.Add(ref ListData->m_length, count) - count;
                if (idx + count > ListData->m_capacity) { System.Threading.Interlocked.Add(ref ListData->m_length, -count); throw new InvalidOperationException("AddRangeNoResize: list is full"); }
                UnsafeUtility.MemCpy(ListData->Ptr + idx, ptr, (long)count * sizeof(T));
            }
            public void AddRangeNoResize(UnsafeList<T> list) { AddRangeNoResize(list.Ptr, list.Length); }
        }
    }

    public static unsafe class UnsafeListExtensions
    {
        public static int IndexOf<T, U>(this UnsafeList<T> list, U value) where T : unmanaged, IEquatable<U> { return NativeArrayExtensions.IndexOf<T, U>(list.Ptr, list.Length, value); }
        public static bool Contains<T, U>(this UnsafeList<T> list, U value) where T : unmanaged, IEquatable<U> { return list.IndexOf(value) != -1; }
        public static int IndexOf<T, U>(this UnsafeList<T>.ReadOnly list, U value) where T : unmanaged, IEquatable<U> { return NativeArrayExtensions.IndexOf<T, U>(list.Ptr, list.Length, value); }
        public static bool Contains<T, U>(this UnsafeList<T>.ReadOnly list, U value) where T : unmanaged, IEquatable<U> { return list.IndexOf(value) != -1; }
    }
}
