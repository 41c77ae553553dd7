// Stand-in for Unity's collections package (Unity.Collections.Memory): not the package; unmanaged blocks
// come from UnsafeUtility.Malloc, so the containers and blobs that free them with UnsafeUtility.Free match.
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public static unsafe class Memory
    {
        public static class Unmanaged
        {
            public static void* Allocate(long size, int align, AllocatorManager.AllocatorHandle allocator)
                => UnsafeUtility.Malloc(size, align, allocator.ToAllocator);

        }
    }
}
