// Stand-in for Unity.Collections (NativeSortExtension, CollectionHelper): not the package; sorting of native
// containers in place through System.Span<T>.Sort.
using System;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;

namespace Unity.Collections
{
    public static unsafe class NativeSortExtension
    {
        public struct DefaultComparer<T> : IComparer<T> where T : IComparable<T> { public int Compare(T x, T y) => x.CompareTo(y); }

        public static void Sort<T>(T* array, int length) where T : unmanaged, IComparable<T> { new Span<T>(array, length).Sort(); }
        public static void Sort<T, U>(T* array, int length, U comp) where T : unmanaged where U : IComparer<T> { new Span<T>(array, length).Sort(comp); }
        public static void Sort<T>(this NativeArray<T> array) where T : unmanaged, IComparable<T> { Sort((T*)array.m_Buffer, array.Length); }
        public static void Sort<T, U>(this NativeArray<T> array, U comp) where T : unmanaged where U : IComparer<T> { Sort((T*)array.m_Buffer, array.Length, comp); }
        public static void Sort<T>(this NativeList<T> list) where T : unmanaged, IComparable<T> { Sort(list.m_ListData->Ptr, list.Length); }
        public static void Sort<T, U>(this NativeList<T> list, U comp) where T : unmanaged where U : IComparer<T> { Sort(list.m_ListData->Ptr, list.Length, comp); }
        public static void Sort<T>(this UnsafeList<T> list) where T : unmanaged, IComparable<T> { Sort(list.Ptr, list.Length); }
        public static void Sort<T, U>(this UnsafeList<T> list, U comp) where T : unmanaged where U : IComparer<T> { Sort(list.Ptr, list.Length, comp); }

        public static SortJob<T, DefaultComparer<T>> SortJob<T>(this NativeArray<T> array) where T : unmanaged, IComparable<T> { return new SortJob<T, DefaultComparer<T>> { Data = (T*)array.m_Buffer, Length = array.Length, Comp = default }; }
        public static SortJob<T, U> SortJob<T, U>(this NativeArray<T> array, U comp) where T : unmanaged where U : IComparer<T> { return new SortJob<T, U> { Data = (T*)array.m_Buffer, Length = array.Length, Comp = comp }; }
    }

    public unsafe struct SortJob<T, U> where T : unmanaged where U : IComparer<T>
    {
        [NativeDisableUnsafePtrRestriction] public T* Data;
        public int Length;
        public U Comp;
        /// <summary>
        /// This stub completes inputDeps and sorts at once on the calling thread, returning a
        /// default handle, whereas the package schedules the sort as jobs and returns their handle.
        /// </summary>
        public JobHandle Schedule(JobHandle inputDeps = default) { inputDeps.Complete(); new Span<T>(Data, Length).Sort(Comp); return default; }
    }

    public static class CollectionHelper
    {
        public static int Align(int size, int alignmentPowerOfTwo) { return (size + alignmentPowerOfTwo - 1) & ~(alignmentPowerOfTwo - 1); }
        public static ulong Align(ulong size, ulong alignmentPowerOfTwo) { return (size + alignmentPowerOfTwo - 1) & ~(alignmentPowerOfTwo - 1); }
    }
}
