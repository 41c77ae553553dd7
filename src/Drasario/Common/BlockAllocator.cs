/*
 * Manages a fixed pool of equally sized blocks carved out of one persistent heap allocation,
 * together with bookkeeping arrays that record runs of free blocks and reserved addresses. Create
 * must run first: it sizes the heap as block size times block count and starts with a single free
 * run covering every block. AllocAsNativeArray and FreeFromNativeArray wrap the byte-level Alloc
 * and Free calls so callers can work with typed NativeArray views. Dispose releases all four
 * unmanaged buffers and nulls their pointers, so the struct must not be used for allocation
 * afterwards.
 */
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Common
{
    /// <summary>
    /// Simple allocator with restrictions.
    /// </summary>
    unsafe public partial struct BlockAllocator
    {
        /// <summary>
        /// Sizing parameters passed to Create; both values are copied into the allocator and fix
        /// its capacity for its whole lifetime.
        /// </summary>
        public struct CreateInfo
        {
            public int blockSizeInBytes;
            public int blockCount;
        }

        /// <summary>
        /// Fills the allocator passed by ref in place, allocating four Allocator.Persistent buffers
        /// that only Dispose releases.
        /// </summary>
        public static void Create(in CreateInfo createInfo, ref BlockAllocator allocator)
        {
            allocator.blockSizeInBytes = createInfo.blockSizeInBytes;
            allocator.blockCount = createInfo.blockCount;

            // Total heap size, for example 256-byte blocks times 64 blocks gives 16384 bytes.
            var maxBytes = createInfo.blockSizeInBytes * createInfo.blockCount;

            allocator.heap = (byte*)UnsafeUtility.Malloc(maxBytes, UnsafeUtility.AlignOf<byte>(), Allocator.Persistent);

            // Room for one free-run entry per block, so the table is sized by block count rather
            // than by how many runs currently exist.
            allocator.availableSpaces = (AllocSpace*)UnsafeUtility.Malloc(
                createInfo.blockCount * UnsafeUtility.SizeOf<AllocSpace>(),
                UnsafeUtility.AlignOf<AllocSpace>(), Allocator.Persistent);

            // The pool starts as one run beginning at block 0 and spanning every block, which is
            // the only entry in the table.
            allocator.availableSpaces[0].blockIndex = 0;
            allocator.availableSpaces[0].blockCount = createInfo.blockCount;
            allocator.availableSpaceCount = 1;

            // Reserved addresses and reserved spaces are allocated with the same length and share
            // reservedAddressCount, which starts at zero.
            allocator.reservedAddresses = (ulong*)UnsafeUtility.Malloc(
                createInfo.blockCount * UnsafeUtility.SizeOf<ulong>(),
                UnsafeUtility.AlignOf<ulong>(), Allocator.Persistent);

            allocator.reservedSpaces = (AllocSpace*)UnsafeUtility.Malloc(
                createInfo.blockCount * UnsafeUtility.SizeOf<AllocSpace>(),
                UnsafeUtility.AlignOf<AllocSpace>(), Allocator.Persistent);
            allocator.reservedAddressCount = 0;
        }

        /// <summary>
        /// Converts the element count to bytes, for example 100 floats become 400 bytes, and wraps
        /// the returned pointer with Allocator.None so the NativeArray does not own the memory; it
        /// must go back through FreeFromNativeArray.
        /// </summary>
        public static NativeArray<T> AllocAsNativeArray<T>(ref BlockAllocator allocator,
            int length) where T : unmanaged
        {
            var lengthInBytes = length * UnsafeUtility.SizeOf<T>();
            var data = Alloc(ref allocator, lengthInBytes);

            return NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<T>(data, length, Allocator.None);
        }

        /// <summary>
        /// The pointer is handed back to Free before the array is disposed, because Dispose
        /// invalidates the array and its pointer could no longer be read.
        /// </summary>
        public static void FreeFromNativeArray<T>(ref BlockAllocator allocator,
            ref NativeArray<T> array) where T : unmanaged
        {
            Free(ref allocator, array.GetUnsafeReadOnlyPtr());
            array.Dispose();
        }

        /// <summary>
        /// Frees the buffers in reverse order of creation; blockSizeInBytes and blockCount keep
        /// their values.
        /// </summary>
        public static void Dispose(ref BlockAllocator allocator)
        {
            UnsafeUtility.Free(allocator.reservedSpaces, Allocator.Persistent);
            allocator.reservedSpaces = null;

            UnsafeUtility.Free(allocator.reservedAddresses, Allocator.Persistent);
            allocator.reservedAddresses = null;
            allocator.reservedAddressCount = 0;

            UnsafeUtility.Free(allocator.availableSpaces, Allocator.Persistent);
            allocator.availableSpaces = null;
            allocator.availableSpaceCount = 0;

            UnsafeUtility.Free(allocator.heap, Allocator.Persistent);
            allocator.heap = null;
        }

        public int blockSizeInBytes;
        public int blockCount;
        public byte* heap;

        public struct AllocSpace
        {
            public int blockIndex;
            public int blockCount;
        }
        public AllocSpace* availableSpaces;
        public int availableSpaceCount;

        public ulong* reservedAddresses;
        public AllocSpace* reservedSpaces;
        public int reservedAddressCount;
    }
}
