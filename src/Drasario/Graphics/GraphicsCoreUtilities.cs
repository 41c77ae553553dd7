using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using System.Threading;

namespace Drasario.Graphics
{
    public struct GraphicsIndexAllocator
    {
        public struct AllocationHandle
        {
            public const uint NoSpace = 0xffffffff;

            public uint index;

            public unsafe static void* HandleToPtr(in AllocationHandle allocation)
            {
                return (void*)(((ulong)allocation.index));
            }

            public unsafe static AllocationHandle PtrToHandle(void* ptr)
            {
                ulong address = (ulong)ptr;

                return new AllocationHandle
                {
                    index = (uint)address
                };
            }

            public static readonly AllocationHandle Invalid = new AllocationHandle { index = NoSpace };
        }

        public uint count;
        public volatile uint freeCount;

        public unsafe uint* freeIndices;

        public static unsafe bool IsValid(GraphicsIndexAllocator allocator)
        {
            return allocator.count > 0 && allocator.freeIndices != null;
        }

        public static unsafe GraphicsIndexAllocator Create(uint count)
        {
            var allocator = new GraphicsIndexAllocator
            {
                count = count,
                freeIndices = GraphicsUnsafeUtility.Malloc<uint>(count, Unity.Collections.Allocator.Persistent),
                freeCount = count,
            };

            for (uint i = 0; i < count; i++)
                allocator.freeIndices[i] = count - i - 1;

            return allocator;
        }

        public static unsafe void Dispose(GraphicsIndexAllocator* allocator)
        {
            if (allocator->freeIndices != null)
            {
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Free(allocator->freeIndices, Unity.Collections.Allocator.Persistent);
                allocator->freeIndices = null;
            }
            allocator->freeCount = 0;
            allocator->count = 0;
        }

        public static unsafe AllocationHandle Allocate(GraphicsIndexAllocator* allocator)
        {
            AllocationHandle handle = AllocationHandle.Invalid;

            if (allocator->freeCount > 0)
            {
                var freeIndices = allocator->freeIndices;
                uint allocatedIndex = freeIndices[--allocator->freeCount];
                handle = new AllocationHandle
                {
                    index = allocatedIndex
                };
            }
            return handle;
        }

        /// <summary>
        /// Pushes the index back on the free stack; an invalid handle is ignored.
        /// </summary>
        public static unsafe void Free(GraphicsIndexAllocator* allocator, in AllocationHandle allocation)
        {
            if (allocation.index == AllocationHandle.NoSpace)
                return;
            allocator->freeIndices[allocator->freeCount++] = allocation.index;
        }

        /// <summary>
        /// Allocate for several threads at once: the free count is taken with an interlocked
        /// decrement, and given back when the stack was already empty.
        /// </summary>
        public static unsafe AllocationHandle Allocate_Atomic(GraphicsIndexAllocator* allocator)
        {
            int* freeCount = (int*)&allocator->freeCount;
            int slot = Interlocked.Decrement(ref *freeCount);
            if (slot < 0)
            {
                Interlocked.Increment(ref *freeCount);
                return AllocationHandle.Invalid;
            }
            return new AllocationHandle { index = allocator->freeIndices[slot] };
        }

        public static unsafe void Free_Atomic(GraphicsIndexAllocator* allocator, in AllocationHandle allocation)
        {
            if (allocation.index == AllocationHandle.NoSpace)
                return;
            int slot = Interlocked.Increment(ref *(int*)&allocator->freeCount) - 1;
            allocator->freeIndices[slot] = allocation.index;
        }

        public static unsafe bool HasSpace(GraphicsIndexAllocator* allocator)
        {
            return allocator->freeCount != 0;
        }

        public static unsafe uint AllocatedCount(GraphicsIndexAllocator* allocator)
        {
            return allocator->count - allocator->freeCount;
        }

        public static unsafe uint Resize(GraphicsIndexAllocator* allocator, uint newCapacity = 0)
        {
            uint size = newCapacity != 0 ? newCapacity : allocator->count * 2;
            if (size == 0 || size <= allocator->count)
                return 0;

            uint* newFreeIndices = GraphicsUnsafeUtility.Malloc<uint>(size, Unity.Collections.Allocator.Persistent);
            uint newFreeCount = size - (allocator->count - allocator->freeCount);
            if (allocator->count > 0 && allocator->freeIndices != null)
            {
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemCpy(newFreeIndices, allocator->freeIndices, allocator->freeCount * sizeof(uint));
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.Free(allocator->freeIndices, Unity.Collections.Allocator.Persistent);
            }
            for (uint i = 0; i < size - allocator->count; i++)
            {
                newFreeIndices[i + allocator->freeCount] = size - i - 1;
            }

            allocator->freeCount = newFreeCount;
            allocator->count = size;
            allocator->freeIndices = newFreeIndices;

            return size;
        }

        public static unsafe void Clear(GraphicsIndexAllocator* allocator)
        {
            for (uint i = 0; i < allocator->count; i++)
                allocator->freeIndices[i] = allocator->count - i - 1;
            allocator->freeCount = allocator->count;
        }

        public static unsafe bool CheckAllocation(GraphicsIndexAllocator* allocator, AllocationHandle allocationHandle)
        {
            return AllocationHandle.Invalid.index != allocationHandle.index && allocationHandle.index < allocator->count;
        }
    }

    [BurstCompile]
    public static class GraphicsIntrinsics
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        unsafe public static int InterlockedMin(ref int location, int value)
        {
            int original = Interlocked.Add(ref location, 0);
            while (true)
            {
                var newMinValue = math.min(original, value);
                if (newMinValue == original)
                {
                    return original;
                }

                int returnVal = Interlocked.CompareExchange(ref location, newMinValue, original);

                if (returnVal == original)
                {
                    return original;
                }

                original = returnVal;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        unsafe public static int InterlockedMax(ref int location, int value)
        {
            int original = Interlocked.Add(ref location, 0);
            while (true)
            {
                var newMinValue = math.max(original, value);
                if (newMinValue == original)
                {
                    return original;
                }

                int returnVal = Interlocked.CompareExchange(ref location, newMinValue, original);

                if (returnVal == original)
                {
                    return original;
                }
                original = returnVal;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        unsafe public static int InterlockedOr(ref int location, int value)
        {
            int original = Interlocked.Add(ref location, 0);
            while (true)
            {
                var newOrValue = original | value;
                if (newOrValue == original)
                {
                    return original;
                }

                int returnVal = Interlocked.CompareExchange(ref location, newOrValue, original);

                if (returnVal == original)
                {
                    return original;
                }
                original = returnVal;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        unsafe public static int InterlockedAnd(ref int location, int value)
        {
            int original = Interlocked.Add(ref location, 0);
            while (true)
            {
                var newAndValue = original & value;
                if (newAndValue == original)
                {
                    return original;
                }

                int returnVal = Interlocked.CompareExchange(ref location, newAndValue, original);

                if (returnVal == original)
                {
                    return original;
                }
                original = returnVal;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [BurstCompile]
        unsafe public static int InterlockedXor(ref int location, int value)
        {
            int original = Interlocked.Add(ref location, 0);
            while (true)
            {
                var newXorValue = original ^ value;
                if (newXorValue == original)
                {
                    return original;
                }

                int returnVal = Interlocked.CompareExchange(ref location, newXorValue, original);

                if (returnVal == original)
                {
                    return original;
                }
                original = returnVal;
            }
        }
    }

    [BurstCompile]
    public struct GraphicsMutex
    {
        public long ticket;
        public long nowServing;

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe internal static void Begin(GraphicsMutex* mutex)
        {
            long myTicket = Interlocked.Add(ref mutex->ticket, 1) - 1;
            while (myTicket != Volatile.Read(ref mutex->nowServing))
            {
                Unity.Burst.Intrinsics.Common.Pause();
            }
        }

        [BurstCompile]
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        unsafe internal static void End(GraphicsMutex* mutex)
        {
            Interlocked.Add(ref mutex->nowServing, 1);
        }
    }

    public class GraphicsLogTag : Drasario.Common.ILoggerTag
    {
        public class FramegraphTag : Drasario.Common.ILoggerTag
        { }
    }

    public partial struct GraphicsOffsetAllocator
    {
        public const uint NumTopBins = 32;
        public const uint BinsPerLeaf = 8;
        public const uint TopBinsIndexShift = 3;
        public const uint LeafBinsIndexMask = 0x7;
        public const uint NumLeafBins = NumTopBins * BinsPerLeaf;
        uint size;
        uint maxAllocs;
        uint freeStorage;

        uint usedBinsTop;
        unsafe fixed byte usedBins[(int)NumTopBins];
        unsafe fixed uint binIndices[(int)NumLeafBins];

        unsafe Node* nodes;
        unsafe uint* freeNodes;
        uint freeNodeOffset;

        public unsafe static GraphicsOffsetAllocator Create(uint size, uint maxAllocs = 128 * 1024)
        {
            GraphicsOffsetAllocator allocator = default;

            allocator.size = size;
            allocator.maxAllocs = maxAllocs;
            allocator.nodes = GraphicsUnsafeUtility.Malloc<Node>(maxAllocs, Unity.Collections.Allocator.Persistent);
            allocator.freeNodes = GraphicsUnsafeUtility.Malloc<uint>(maxAllocs, Unity.Collections.Allocator.Persistent);
            allocator.freeStorage = 0;
            allocator.usedBinsTop = 0;
            allocator.freeNodeOffset = allocator.maxAllocs - 1;

            Clear(ref allocator);

            return allocator;
        }

        public unsafe struct AllocationHandle
        {
            public const uint NoSpace = 0xffffffff;

            public uint offset;
            public uint metaData;

            public unsafe static void* HandleToPtr(in AllocationHandle handle)
            {
                return (void*)(((ulong)handle.offset << 32) | handle.metaData);
            }

            public unsafe static AllocationHandle PtrToHandle(void* ptr)
            {
                var handle = (ulong)ptr;

                return new AllocationHandle
                {
                    offset = (uint)(handle >> 32) & NoSpace,
                    metaData = (uint)(handle & NoSpace)
                };
            }

            public static readonly AllocationHandle Invalid = new AllocationHandle { offset = NoSpace, metaData = NoSpace };
        }

        public static unsafe AllocationHandle Allocate(ref GraphicsOffsetAllocator allocator, uint size)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator)
                return Allocate(allocatorPtr, size);
        }

        public static unsafe AllocationHandle Allocate(GraphicsOffsetAllocator* allocator, uint size)
        {
            if (!PrepareAllocate(allocator, size, out var index))
            {
                return AllocationHandle.Invalid;
            }

            return Allocate(allocator, size, index);
        }

        public static unsafe bool PrepareAllocate(ref GraphicsOffsetAllocator allocator, uint size, out AllocationIndex index)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator) return PrepareAllocate(allocatorPtr, size, out index);
        }

        public struct AllocationIndex
        {
            public uint topBinIndex;
            public uint leafBinIndex;
        }

        public static unsafe AllocationHandle Allocate(ref GraphicsOffsetAllocator allocator, uint size, AllocationIndex index)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator)
                return Allocate(allocatorPtr, size, index);
        }

        public struct DefragmentedBlock
        {
            public uint offset;
            public uint size;
            public uint defragmentedOffset;
        }

        public static unsafe void Free(ref GraphicsOffsetAllocator allocator, in AllocationHandle allocation)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator)
                Free(allocatorPtr, in allocation);
        }

        public static unsafe void Free(GraphicsOffsetAllocator* allocator, in AllocationHandle allocation)
        {
            uint nodeIndex = allocation.metaData;
            Free(allocator, nodeIndex);
        }

        public static uint GetSize(in GraphicsOffsetAllocator allocator)
        {
            return allocator.size;
        }

        public static uint GetFreeSize(in GraphicsOffsetAllocator allocator)
        {
            return allocator.freeStorage;
        }

        private static unsafe uint GetSortedWeight(DefragmentedBlock* block, ref CPURadixSort sort)
        {
            return block->defragmentedOffset;
        }

        public struct StorageReport
        {
            public uint size;
            public uint totalFreeSpace;
            public uint largestFreeRegion;

            public float fragmentationPercentage;
        }

        unsafe struct Node
        {
            public const uint Unused = 0xffffffff;

            public uint dataOffset;
            public uint dataSize;
            public uint binListPrev;
            public uint binListNext;
            public uint neighborPrev;
            public uint neighborNext;
            public bool used;
            public static Node Create()
            {
                return new Node()
                {
                    dataOffset = 0,
                    dataSize = 0,
                    binListPrev = Unused,
                    binListNext = Unused,
                    neighborPrev = Unused,
                    neighborNext = Unused,
                    used = false,
                };
            }

            public static Node Create(uint dataOffset, uint dataSize, uint binListNext)
            {
                return new Node()
                {
                    dataOffset = dataOffset,
                    dataSize = dataSize,
                    binListPrev = Unused,
                    binListNext = binListNext,
                    neighborPrev = Unused,
                    neighborNext = Unused,
                    used = false,
                };
            }
        }

        unsafe struct SmallFloat
        {
            public const uint MantissaBits = 3;
            public const uint MantissaValue = 1 << (int)MantissaBits;
            public const uint MantissaMask = MantissaValue - 1;

            public static uint UintToFloatRoundUp(uint size)
            {
                uint exp = 0;
                uint mantissa;

                if (size < MantissaValue)
                {
                    mantissa = size;
                }
                else
                {
                    uint leadingZeros = lzcnt_nonzero(size);
                    uint highestSetBit = 31 - leadingZeros;

                    uint mantissaStartBit = highestSetBit - MantissaBits;
                    exp = mantissaStartBit + 1;
                    mantissa = (size >> (int)mantissaStartBit) & MantissaMask;

                    uint lowBitsMask = (1u << (int)mantissaStartBit) - 1;

                    if ((size & lowBitsMask) != 0)
                    {
                        mantissa++;
                    }
                }

                return (exp << (int)MantissaBits) + mantissa;
            }

            public static uint UintToFloatRoundDown(uint size)
            {
                uint exp = 0;
                uint mantissa;

                if (size < MantissaValue)
                {
                    mantissa = size;
                }
                else
                {
                    uint leadingZeros = lzcnt_nonzero(size);
                    uint highestSetBit = 31 - leadingZeros;

                    uint mantissaStartBit = highestSetBit - MantissaBits;
                    exp = mantissaStartBit + 1;
                    mantissa = (size >> (int)mantissaStartBit) & MantissaMask;
                }

                return (exp << (int)MantissaBits) | mantissa;
            }
            public static uint FloatToUInt(uint floatValue)
            {
                uint exponent = floatValue >> (int)MantissaBits;
                uint mantissa = floatValue & MantissaMask;

                if (exponent == 0)
                {
                    return mantissa;
                }
                else
                {
                    return (mantissa | MantissaValue) << ((int)exponent - 1);
                }
            }
        }

        private static uint FindLowestSetBitAfter(uint bitMask, uint startBitIndex)
        {
            uint maskBeforeStartIndex = (1u << (int)startBitIndex) - 1;
            uint maskAfterStartIndex = ~maskBeforeStartIndex;
            uint bitsAfter = bitMask & maskAfterStartIndex;
            if (bitsAfter == 0)
                return uint.MaxValue;
            return tzcnt_nonzero(bitsAfter);
        }

        private static uint lzcnt_nonzero(uint v)
        {
            return (uint)math.lzcnt(v);
        }

        private static uint tzcnt_nonzero(uint v)
        {
            return (uint)math.tzcnt(v);
        }

        private static void CheckIsTrue(bool condition, string message = "")
        {
#if DEBUG
            if (!condition)
            {
                throw new InvalidOperationException("requirement not satisfied - " + message);
            }
#endif
        }

        // Note: You must call this when you are done using with the allocator and after all associated AllocationHandles are no longer needed.
        public unsafe static void Dispose(ref GraphicsOffsetAllocator allocator)
        {
            fixed (GraphicsOffsetAllocator* allocatorPtr = &allocator)
                Dispose(allocatorPtr);
        }

        public unsafe struct StorageReportFull
        {
            public fixed uint freeRegionsSize[(int)NumLeafBins];
            public fixed uint freeRegionsCount[(int)NumLeafBins];
            public uint freeRegionsTotalSize;			// Return values
            public uint freeRegionsTotalCount;		// Return values
        }
    }
}
