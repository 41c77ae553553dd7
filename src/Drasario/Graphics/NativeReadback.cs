/*
 * A ring of one to three readback slots, chosen by FrameBuffering, so the GPU can copy into one
 * slot while the CPU reads a slot written earlier. processingIndex is the shared cursor. Each
 * CopyToReadback writes the slot at the cursor and then advances it, and BeginRead/EndRead map the
 * slot the cursor points to. Callers should pair BeginRead and EndRead with no copy in between so
 * that both calls address the same slot.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using UnityEngine.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct NativeReadback<T> where T : unmanaged
    {
        // These are native buffer
        public NativeReadbackBuffer<T>[] buffers;
        /// <summary>
        /// Stays below buffers.Length, since it starts at 0 and is advanced modulo the slot count.
        /// </summary>
        public uint processingIndex;

        public static unsafe NativeReadback<T> Create(FrameBuffering buffering, uint count, bool clearContent = false)
        {
            // Double gives 2 slots and Triple gives 3. Any other value gives 1.
            uint bufferCount = GetBufferCount(buffering);
            NativeReadback<T> readbackBuffer = new NativeReadback<T>
            {
                buffers = new NativeReadbackBuffer<T>[bufferCount],
                processingIndex = 0,
            };

            for (uint i = 0; i < bufferCount; i++)
                readbackBuffer.buffers[i] = NativeReadbackBuffer<T>.Create(count);
            
            // Zeroes each slot so that a read made before the first copy sees zeros, not
            // uninitialised readback memory.
            if (clearContent)
            {
                for (uint i = 0; i < readbackBuffer.buffers.Length; i++)
                {
                    fixed (NativeGraphics.Buffer* buffer = &readbackBuffer.buffers[i].readbackBuffer)
                    {
                        // count times sizeof(T) equals the full size of the slot just created.
                        UnsafeUtility.MemSet(NativeGraphicsPlugin.MapBuffer(buffer, 0, count * (uint)UnsafeUtility.SizeOf<T>()), byte.MinValue, count * (uint)UnsafeUtility.SizeOf<T>());
                        NativeGraphicsPlugin.UnmapBuffer(buffer, 0, count * (uint)UnsafeUtility.SizeOf<T>());
                    }
                }
            }

            return readbackBuffer;
        }

        public static void Dispose(ref NativeReadback<T> readback)
        {
            // The null check and the reset to null make a repeated Dispose do nothing, and IsValid
            // returns false afterwards.
            if (readback.buffers != null)
            {
                for (uint i = 0; i < readback.buffers.Length; i++)
                    NativeReadbackBuffer<T>.Dispose(ref readback.buffers[i]);
                readback.buffers = null;
            }
        }

        public static bool IsValid(in NativeReadback<T> readback)
        {
            if (readback.buffers == null || readback.buffers.Length == 0)
                return false;
            for (uint i = 0; i < readback.buffers.Length; i++)
            {
                // One slot with count 0 marks the whole ring invalid.
                if (readback.buffers[i].readbackBuffer.count == 0)
                    return false;
            }    
            return true;
        }

        public static void CopyToReadback(ref NativeReadback<T> readback, in NativeUnityResource.GraphicsBuffer source, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags bufferState)
        {
            NativeReadbackBuffer<T>.CopyToReadback(ref readback.buffers[readback.processingIndex], in source, cmdBuffer, bufferState);
            // Advances the cursor with wraparound, e.g. with 3 slots a cursor of 2 becomes 0.
            readback.processingIndex = (readback.processingIndex + 1) % (uint)readback.buffers.Length;
        }

        public static void CopyToReadback(ref NativeReadback<T> readback, in NativeUnityResource.GenericTexture source, CommandBuffer cmdBuffer, uint firstMip, uint mipCount, uint firstLayer, uint layerCount, NativeGraphics.ResourceStageFlags bufferState)
        {
            NativeReadbackBuffer<T>.CopyToReadback(ref readback.buffers[readback.processingIndex], in source, cmdBuffer, firstMip, mipCount, firstLayer, layerCount, bufferState);
            readback.processingIndex = (readback.processingIndex + 1) % (uint)readback.buffers.Length;
        }

        /// <summary>
        /// Reads the slot at processingIndex, which is the oldest copy. With 3 slots and
        /// processingIndex 1, it reads slot 1, written three copies ago. With a single slot, it reads
        /// the slot most recently written.
        /// </summary>
        public static unsafe T* BeginRead(in NativeReadback<T> readback)
        {
            uint index = readback.processingIndex % (uint)readback.buffers.Length; 

            return NativeReadbackBuffer<T>.MapRead(in readback.buffers[index]);
        }

        public static void EndRead(in NativeReadback<T> readback)
        {
            uint index = readback.processingIndex % (uint)readback.buffers.Length; 

            NativeReadbackBuffer<T>.UnmapRead(in readback.buffers[index]);
        }

        /// <summary>
        /// Grows only the slot at the cursor, which the next copy will write. The other slots keep
        /// their capacity unless RefreshCount runs again when the cursor reaches them.
        /// </summary>
        public static void RefreshCount(ref NativeReadback<T> readback, uint count, byte initialValue)
        {
            NativeReadbackBuffer<T>.RefreshCount(ref readback.buffers[readback.processingIndex], count, initialValue);
        }
        
        private static uint GetBufferCount(FrameBuffering buffering)
        {
            uint bufferCount = 1;
            switch(buffering)
            {
                case FrameBuffering.Double:
                    bufferCount = 2;
                     break;
                case FrameBuffering.Triple:
                    bufferCount = 3;
                    break;
            }
            return bufferCount;
        }
    }
}
