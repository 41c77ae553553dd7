/*
 * Pairs a ring of data readbacks with a ring of single-uint readbacks, so that an element count
 * the GPU produces and its data move through the same slot positions. Both rings use the same
 * buffering and are advanced together by CopyToReadback, which keeps their cursors equal.
 * BeginRead reads the count from the count ring, clamps it, and maps the data slot, which EndRead
 * unmaps.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using UnityEngine.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct NativeReadbackWithCount<T> where T : unmanaged
    {
        public NativeReadback<T> data;
        public NativeReadback<uint> count;

        public static unsafe NativeReadbackWithCount<T> Create(FrameBuffering buffering, uint dataCount)
        {
            NativeReadbackWithCount<T> readbackBuffer = new NativeReadbackWithCount<T>
            {
                data = NativeReadback<T>.Create(buffering, dataCount),
                count = NativeReadback<uint>.Create(buffering, 1u),
            };

            // Zeroes every count slot, so a read made before any copy returns a count of 0.
            for (uint i = 0; i < readbackBuffer.count.buffers.Length; i++)
            {
                fixed (NativeGraphics.Buffer* buffer = &readbackBuffer.count.buffers[i].readbackBuffer)
                {
                    UnsafeUtility.MemSet(NativeGraphicsPlugin.MapBuffer(buffer, 0, (uint)UnsafeUtility.SizeOf<uint>()), byte.MinValue, UnsafeUtility.SizeOf<uint>());
                    NativeGraphicsPlugin.UnmapBuffer(buffer, 0, (uint)UnsafeUtility.SizeOf<uint>());
                }
            }

            return readbackBuffer;
        }

        public static void Dispose(ref NativeReadbackWithCount<T> readback)
        {
            NativeReadback<T>.Dispose(ref readback.data);
            NativeReadback<uint>.Dispose(ref readback.count);
        }

        public static bool IsValid(in NativeReadbackWithCount<T> readback)
        {
            return NativeReadback<T>.IsValid(in readback.data) && NativeReadback<uint>.IsValid(in readback.count);
        }

        public static void CopyToReadback(ref NativeReadbackWithCount<T> readback, in NativeUnityResource.GraphicsBuffer sourceData, in NativeUnityResource.GraphicsBuffer sourceCount, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags bufferState)
        {
            NativeReadback<T>.CopyToReadback(ref readback.data, in sourceData, cmdBuffer, bufferState);
            // Both copies advance their own cursor, so the data and count rings stay on the same
            // slot as long as copies go through this method.
            NativeReadback<uint>.CopyToReadback(ref readback.count, in sourceCount, cmdBuffer, bufferState);
        }

        public static void RefreshCount(ref NativeReadbackWithCount<T> readback, uint count, byte initialValue)
        {
            // Only the data ring is grown, since the count ring always holds one uint per slot.
            NativeReadback<T>.RefreshCount(ref readback.data, count,initialValue);
        }

        public static unsafe T* BeginRead(in NativeReadbackWithCount<T> readback, out uint count)
        {
            T* data = null;
            uint* pCount = NativeReadback<uint>.BeginRead(readback.count);
            {
                // A null mapping gives a count of 0.
                count = pCount != null ? *pCount : 0;

                // Clamped to the capacity of slot 0, whichever slot is being read, e.g. a GPU
                // count of 500 with capacity 256 gives 256.
                uint bufferCapacity = readback.data.buffers[0].readbackBuffer.count;
                count = math.min(count, bufferCapacity);
            }
            // The count slot is unmapped here, so EndRead only has to unmap the data slot.
            NativeReadback<uint>.EndRead(readback.count);

            data = NativeReadback<T>.BeginRead(readback.data);

            return data;
        }

        public static void EndRead(in NativeReadbackWithCount<T> readback)
        {
            NativeReadback<T>.EndRead(readback.data);
        }
    }
}
