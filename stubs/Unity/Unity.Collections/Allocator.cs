// Stand-in for Unity.Collections (Allocator, NativeArrayOptions, AllocatorManager): not the package; labels for
// unmanaged memory taken from the process heap (System.Runtime.InteropServices.NativeMemory).
using System;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5,
        Domain = 6,
        FirstUserIndex = 64,
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1,
    }

    public static class AllocatorManager
    {
        public static readonly AllocatorHandle Invalid = new AllocatorHandle { Index = 0 };
        public static readonly AllocatorHandle None = new AllocatorHandle { Index = 1 };
        public static readonly AllocatorHandle Temp = new AllocatorHandle { Index = 2 };
        public static readonly AllocatorHandle TempJob = new AllocatorHandle { Index = 3 };
        public static readonly AllocatorHandle Persistent = new AllocatorHandle { Index = 4 };

        public struct AllocatorHandle : IEquatable<AllocatorHandle>
        {
            public ushort Index;
            public ushort Version;
            /// <summary>
            /// Version is dropped, so the result is Index alone, while Unity puts Version in the
            /// upper 16 bits of the Allocator value.
            /// </summary>
            public Allocator ToAllocator => (Allocator)Index;
            public bool IsValid => Index != 0;
            public static implicit operator AllocatorHandle(Allocator a) { return new AllocatorHandle { Index = (ushort)a }; }
            public bool Equals(AllocatorHandle other) { return Index == other.Index && Version == other.Version; }
            public override bool Equals(object obj) { return obj is AllocatorHandle h && Equals(h); }
            public override int GetHashCode() { return Index; }
            public static bool operator ==(AllocatorHandle a, AllocatorHandle b) { return a.Equals(b); }
            public static bool operator !=(AllocatorHandle a, AllocatorHandle b) { return !a.Equals(b); }
            public void Dispose() { }
        }

        public static unsafe void* Allocate(AllocatorHandle handle, int itemSizeInBytes, int alignmentInBytes, int items = 1)
        {
            return UnsafeUtility.Malloc((long)itemSizeInBytes * items, alignmentInBytes, handle.ToAllocator);
        }
        public static unsafe T* Allocate<T>(AllocatorHandle handle, int items = 1) where T : unmanaged
        {
            return (T*)UnsafeUtility.Malloc((long)sizeof(T) * items, UnsafeUtility.AlignOf<T>(), handle.ToAllocator);
        }
        public static unsafe void Free(AllocatorHandle handle, void* pointer) { UnsafeUtility.Free(pointer, handle.ToAllocator); }
        public static unsafe void Free<T>(AllocatorHandle handle, T* pointer, int items = 1) where T : unmanaged { UnsafeUtility.Free(pointer, handle.ToAllocator); }
    }
}
