// Stand-in for Unity.Collections (NativeArray<T>): not the engine; a fixed-length array in unmanaged memory
// (UnsafeUtility.Malloc), freed by Dispose. Copies of the struct share the same memory, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    [DebuggerDisplay("Length = {Length}")]
    public unsafe struct NativeArray<T> : INativeDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            if (System.Runtime.CompilerServices.RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                throw new InvalidOperationException($"{typeof(T)} used in NativeArray<{typeof(T)}> must be unmanaged (contain no managed types).");
            long size = (long)UnsafeUtility.SizeOf<T>() * length;
            m_Buffer = UnsafeUtility.Malloc(size, UnsafeUtility.AlignOf<T>(), allocator);
            m_Length = length;
            m_AllocatorLabel = allocator;
            if (options == NativeArrayOptions.ClearMemory) UnsafeUtility.MemClear(m_Buffer, size);
        }
        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) { CopyFrom(array); }
        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) { CopyFrom(array); }
        public NativeArray(ReadOnly array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) { UnsafeUtility.MemCpy(m_Buffer, array.m_Buffer, (long)m_Length * UnsafeUtility.SizeOf<T>()); }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != null;

        public T this[int index]
        {
            get { CheckIndex(index); return UnsafeUtility.ReadArrayElement<T>(m_Buffer, index); }
            readonly set { CheckIndex(index); UnsafeUtility.WriteArrayElement(m_Buffer, index, value); }
        }

        readonly void CheckIndex(int index)
        {
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
        }

        /// <summary>
        /// Only this copy's fields are cleared, and other copies keep the freed pointer. Unity
        /// reports reads through such copies when collection checks are enabled, but this stub does
        /// not.
        /// </summary>
        public void Dispose()
        {
            if (m_Buffer == null) return;
            if (m_AllocatorLabel > Allocator.None) UnsafeUtility.Free(m_Buffer, m_AllocatorLabel);
            m_Buffer = null;
            m_Length = 0;
        }
        /// <summary>
        /// Completes inputDeps and frees the buffer at once, then returns a default handle, unlike
        /// Unity, which schedules a dispose job and returns that job's handle.
        /// </summary>
        public JobHandle Dispose(JobHandle inputDeps) { inputDeps.Complete(); Dispose(); return default; }

        public void CopyFrom(T[] array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            for (int i = 0; i < m_Length; i++) UnsafeUtility.WriteArrayElement(m_Buffer, i, array[i]);
        }
        public void CopyFrom(NativeArray<T> array) { Copy(array, this); }
        public void CopyFrom(ReadOnly array)
        {
            if (array.Length != m_Length) throw new ArgumentException("source and destination length must be the same");
            UnsafeUtility.MemCpy(m_Buffer, array.m_Buffer, (long)m_Length * UnsafeUtility.SizeOf<T>());
        }
        public void CopyTo(T[] array) { Copy(this, array); }
        public void CopyTo(NativeArray<T> array) { Copy(this, array); }
        public T[] ToArray() { var a = new T[m_Length]; Copy(this, a, m_Length); return a; }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T> { m_Buffer = (byte*)m_Buffer + (long)start * UnsafeUtility.SizeOf<T>(), m_Length = length, m_AllocatorLabel = Allocator.None };
        }
        /// <summary>
        /// Any size of U that divides the total byte count is accepted, so four floats (16 bytes)
        /// become two doubles. Unity throws unless T and U have the same size.
        /// </summary>
        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            long bytes = (long)m_Length * UnsafeUtility.SizeOf<T>();
            int usize = UnsafeUtility.SizeOf<U>();
            if (bytes % usize != 0) throw new InvalidOperationException($"Types {typeof(T)} and {typeof(U)} have different sizes.");
            return new NativeArray<U> { m_Buffer = m_Buffer, m_Length = (int)(bytes / usize), m_AllocatorLabel = Allocator.None };
        }
        /// <summary>
        /// expectedTypeSize is not compared with the size of T, and leftover bytes are dropped by
        /// integer division, while Unity throws in both cases.
        /// </summary>
        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            long bytes = (long)m_Length * expectedTypeSize;
            return new NativeArray<U> { m_Buffer = m_Buffer, m_Length = (int)(bytes / UnsafeUtility.SizeOf<U>()), m_AllocatorLabel = Allocator.None };
        }
        public ReadOnly AsReadOnly() { return new ReadOnly(m_Buffer, m_Length); }
        public Span<T> AsSpan() { return new Span<T>(m_Buffer, m_Length); }

        public Enumerator GetEnumerator() { return new Enumerator(ref this); }
        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Equals(NativeArray<T> other) { return m_Buffer == other.m_Buffer && m_Length == other.m_Length; }
        public override bool Equals(object obj) { return obj is NativeArray<T> other && Equals(other); }
        public override int GetHashCode() { return ((int)(long)m_Buffer * 397) ^ m_Length; }
        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) { return left.Equals(right); }
        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) { return !left.Equals(right); }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst)
        {
            if (src.Length != dst.Length) throw new ArgumentException("source and destination length must be the same");
            Copy(src, 0, dst, 0, src.Length);
        }
        /// <summary>
        /// This overload and the two array overloads below skip the equal-length check that Unity
        /// makes. A longer destination is only partly written, and a shorter one makes CheckRange
        /// throw.
        /// </summary>
        public static void Copy(ReadOnly src, NativeArray<T> dst) { Copy(src, 0, dst, 0, src.Length); }
        public static void Copy(T[] src, NativeArray<T> dst) { Copy(src, 0, dst, 0, src.Length); }
        public static void Copy(NativeArray<T> src, T[] dst) { Copy(src, 0, dst, 0, src.Length); }
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) { Copy(src, 0, dst, 0, length); }
        public static void Copy(T[] src, NativeArray<T> dst, int length) { Copy(src, 0, dst, 0, length); }
        public static void Copy(NativeArray<T> src, T[] dst, int length) { Copy(src, 0, dst, 0, length); }
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            CheckRange(src.Length, srcIndex, length); CheckRange(dst.Length, dstIndex, length);
            int size = UnsafeUtility.SizeOf<T>();
            UnsafeUtility.MemMove((byte*)dst.m_Buffer + (long)dstIndex * size, (byte*)src.m_Buffer + (long)srcIndex * size, (long)length * size);
        }
        public static void Copy(ReadOnly src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            CheckRange(src.Length, srcIndex, length); CheckRange(dst.Length, dstIndex, length);
            int size = UnsafeUtility.SizeOf<T>();
            UnsafeUtility.MemMove((byte*)dst.m_Buffer + (long)dstIndex * size, (byte*)src.m_Buffer + (long)srcIndex * size, (long)length * size);
        }
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            CheckRange(src.Length, srcIndex, length); CheckRange(dst.Length, dstIndex, length);
            for (int i = 0; i < length; i++) UnsafeUtility.WriteArrayElement(dst.m_Buffer, dstIndex + i, src[srcIndex + i]);
        }
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
        {
            CheckRange(src.Length, srcIndex, length); CheckRange(dst.Length, dstIndex, length);
            for (int i = 0; i < length; i++) dst[dstIndex + i] = UnsafeUtility.ReadArrayElement<T>(src.m_Buffer, srcIndex + i);
        }
        static void CheckRange(int arrayLength, int index, int length)
        {
            if (index < 0 || length < 0 || index + length > arrayLength) throw new ArgumentOutOfRangeException(nameof(length), $"range [{index}, {index + length}) is outside [0, {arrayLength})");
        }

        public struct Enumerator : IEnumerator<T>
        {
            NativeArray<T> m_Array;
            int m_Index;
            T value;
            public Enumerator(ref NativeArray<T> array) { m_Array = array; m_Index = -1; value = default; }
            public void Dispose() { }
            public bool MoveNext()
            {
                m_Index++;
                if (m_Index < m_Array.m_Length) { value = UnsafeUtility.ReadArrayElement<T>(m_Array.m_Buffer, m_Index); return true; }
                value = default; return false;
            }
            public void Reset() { m_Index = -1; }
            public T Current => value;
            object IEnumerator.Current => Current;
        }

        [DebuggerDisplay("Length = {Length}")]
        public struct ReadOnly : IEnumerable<T>
        {
            internal void* m_Buffer;
            internal int m_Length;
            internal ReadOnly(void* buffer, int length) { m_Buffer = buffer; m_Length = length; }
            public int Length => m_Length;
            public bool IsCreated => m_Buffer != null;
            public T this[int index]
            {
                get { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException(); return UnsafeUtility.ReadArrayElement<T>(m_Buffer, index); }
            }
            /// <summary>
            /// There is no length check, so a shorter array throws IndexOutOfRangeException partway
            /// and a longer one keeps its tail, where Unity requires equal lengths.
            /// </summary>
            public void CopyTo(T[] array) { for (int i = 0; i < m_Length; i++) array[i] = this[i]; }
            public void CopyTo(NativeArray<T> array) { NativeArray<T>.Copy(this, array); }
            public T[] ToArray() { var a = new T[m_Length]; CopyTo(a); return a; }
            /// <summary>
            /// Unity requires T and U to have the same size here, while this stub divides the byte
            /// count by the size of U.
            /// </summary>
            public NativeArray<U>.ReadOnly Reinterpret<U>() where U : struct { return new NativeArray<U>.ReadOnly(m_Buffer, (int)((long)m_Length * UnsafeUtility.SizeOf<T>() / UnsafeUtility.SizeOf<U>())); }
            public Enumerator GetEnumerator() { var a = new NativeArray<T> { m_Buffer = m_Buffer, m_Length = m_Length, m_AllocatorLabel = Allocator.None }; return new Enumerator(ref a); }
            IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        }
    }

    public static unsafe class NativeArrayExtensions
    {
        public static bool Contains<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U> { return IndexOf<T, U>(array.m_Buffer, array.Length, value) != -1; }
        public static int IndexOf<T, U>(this NativeArray<T> array, U value) where T : struct, IEquatable<U> { return IndexOf<T, U>(array.m_Buffer, array.Length, value); }
        public static bool Contains<T, U>(this NativeArray<T>.ReadOnly array, U value) where T : struct, IEquatable<U> { return IndexOf<T, U>(array.m_Buffer, array.m_Length, value) != -1; }
        public static int IndexOf<T, U>(this NativeArray<T>.ReadOnly array, U value) where T : struct, IEquatable<U> { return IndexOf<T, U>(array.m_Buffer, array.m_Length, value); }
        public static bool Contains<T, U>(void* ptr, int length, U value) where T : struct, IEquatable<U> { return IndexOf<T, U>(ptr, length, value) != -1; }
        public static int IndexOf<T, U>(void* ptr, int length, U value) where T : struct, IEquatable<U>
        {
            for (int i = 0; i < length; i++)
                if (UnsafeUtility.ReadArrayElement<T>(ptr, i).Equals(value)) return i;
            return -1;
        }
        public static void CopyFrom<T>(this NativeArray<T> array, NativeList<T> list) where T : unmanaged { array.CopyFrom(list.AsArray()); }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
        {
            return new NativeArray<T> { m_Buffer = dataPointer, m_Length = length, m_AllocatorLabel = allocator };
        }
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct { return nativeArray.m_Buffer; }
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct { return nativeArray.m_Buffer; }
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T>.ReadOnly nativeArray) where T : struct { return nativeArray.m_Buffer; }
        public static void* GetUnsafeBufferPointerWithoutChecks<T>(this NativeArray<T> nativeArray) where T : struct { return nativeArray.m_Buffer; }
    }

    public static unsafe class NativeArrayUnsafeExtensions
    {
        public static Span<T> AsSpan<T>(this NativeArray<T> array) where T : struct { return new Span<T>(array.m_Buffer, array.m_Length); }
    }
}
