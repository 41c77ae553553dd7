/*
 * A single CPU-readable readback buffer that GPU buffers or textures are copied into on a command
 * buffer and then mapped for reading. Each copy moves the source from the caller's stated state to
 * copy-read, records the copy, then moves it back, leaving the source in the state it came in.
 * RefreshCount grows the buffer on demand. The buffer it replaces is held in bufferToDispose and
 * released by a postponed dispose on the next RefreshCount, or at once by Dispose.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using UnityEngine.Rendering;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct NativeReadbackBuffer<T> where T : unmanaged
    {
        // These are native buffer
        public NativeGraphics.Buffer readbackBuffer;
        /// <summary>
        /// Holds the buffer that the last grow replaced. A count of 0 means nothing is pending.
        /// </summary>
        public NativeGraphics.Buffer bufferToDispose;

        public static NativeReadbackBuffer<T> Create(uint maxCount)
        {
            var buffering = new NativeReadbackBuffer<T>();
            buffering.bufferToDispose = new NativeGraphics.Buffer();
            // Allocates readback memory and the buffer together, maxCount elements of sizeof(T)
            // bytes each.
            buffering.readbackBuffer = NativeGraphicsPlugin.AllocateAndCreateBuffer(maxCount, (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.BufferUsageFlags.CopyWrite, NativeGraphics.ResourceFlags.None, NativeGraphics.MemoryType.Readback, NativeGraphics.ResourceStageFlags.CopyWrite);
            return buffering;
        }

        /// <summary>
        /// Records nothing unless the source is valid and the readback buffer exists.
        /// </summary>
        public static unsafe void CopyToReadback(ref NativeReadbackBuffer<T> feedback, in NativeUnityResource.GraphicsBuffer source, CommandBuffer cmdBuffer, NativeGraphics.ResourceStageFlags bufferState)
        {
            // Copy buffer to readback
            if (NativeUnityResource.GraphicsBuffer.IsValid(in source) && feedback.readbackBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
                fixed (NativeGraphics.Buffer* sourceBuffer = &source.native)
                {
                    // bufferState must be the state the source is actually in, because the barrier
                    // names it as the state to leave.
                    NativeGraphics.ResourceBarrier barrier = new NativeGraphics.ResourceBarrier
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = source.native.resource,
                        oldState = bufferState,
                        newState = NativeGraphics.ResourceStageFlags.CopyRead
                    };

                    uint sourceSize = sourceBuffer->count * sourceBuffer->stride;
                    uint destinationSize = readback->count * readback->stride;

                    // A larger source is only logged. The copy still runs below, truncated to the
                    // destination size.
                    if (sourceSize > destinationSize)
                    {
                        // Copy to buffer requires matching sizes
                        IDrasarioLogger.LogError<GraphicsLogTag>("NativeReadbackBuffer", "Source is larger than destination readback.");
                    }

                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);

                    // Equal sizes use a whole-buffer copy. Otherwise the smaller byte count is
                    // copied from offset 0, e.g. a 64-byte source into a 256-byte readback copies
                    // 64 bytes and leaves the other 192 unchanged.
                    if (sourceSize == destinationSize)
                    {
                        NativeGraphicsPlugin.CopyEntireBuffer(cmdBuffer, sourceBuffer, readback);
                    }
                    else
                    {
                        NativeGraphicsPlugin.CopyBuffer(cmdBuffer, sourceBuffer, 0, readback, 0, math.min(sourceSize, destinationSize));
                    }

                    // Copy back
                    barrier = new NativeGraphics.ResourceBarrier
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = source.native.resource,
                        oldState = NativeGraphics.ResourceStageFlags.CopyRead,
                        newState = bufferState
                    };
                    // Returns the source to bufferState so later passes find it as they left it.
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                }
            }
        }

        /// <summary>
        /// Follows the same barrier–copy–barrier order as the buffer overload, but copies the
        /// chosen mip and layer range of a texture into the buffer.
        /// </summary>
        public static unsafe void CopyToReadback(ref NativeReadbackBuffer<T> feedback, in NativeUnityResource.GenericTexture source, CommandBuffer cmdBuffer, uint firstMip, uint mipCount, uint firstLayer, uint layerCount, NativeGraphics.ResourceStageFlags bufferState)
        {
            // Copy texture to buffer
            if (NativeUnityResource.GenericTexture.IsValid(in source) && feedback.readbackBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
                fixed (NativeGraphics.Texture* sourceTexture = &source.native)
                {
                    NativeGraphics.ResourceBarrier barrier = new NativeGraphics.ResourceBarrier
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = source.native.resource,
                        oldState = bufferState,
                        newState = NativeGraphics.ResourceStageFlags.CopyRead
                    };
                    // The texture must be in copy-read state before the copy below is recorded.
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);

                    // Flatten mips to readback buffer
                    NativeGraphicsPlugin.CopyTextureToBuffer(cmdBuffer, sourceTexture, readback, firstMip, mipCount, firstLayer, layerCount);

                    // Copy back
                    barrier = new NativeGraphics.ResourceBarrier
                    {
                        type = NativeGraphics.ResourceBarrierType.Transition,
                        resource = source.native.resource,
                        oldState = NativeGraphics.ResourceStageFlags.CopyRead,
                        newState = bufferState
                    };
                    NativeGraphicsPlugin.ResourceBarrier(cmdBuffer, &barrier, 1);
                }
            }
        }

        // Readback
        static unsafe T* MapRead(in NativeReadbackBuffer<T> feedback, uint offset, uint size)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                return (T*)NativeGraphicsPlugin.MapBuffer(readback, offset, size);
            }
        }

        public static unsafe T* MapRead(in NativeReadbackBuffer<T> feedback)
        {
            // Maps count times stride bytes from offset 0, which is the whole buffer.
            return MapRead(feedback, 0, feedback.readbackBuffer.count * feedback.readbackBuffer.stride);
        }

        public static unsafe void UnmapRead(in NativeReadbackBuffer<T> feedback)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                NativeGraphicsPlugin.UnmapBuffer(readback, 0, feedback.readbackBuffer.count * feedback.readbackBuffer.stride);
            }
        }

        // Data content
        public static unsafe void RefreshData(ref NativeReadbackBuffer<T> feedback, uint count, byte value)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                // Maps only the first count elements, so count must not exceed the buffer's count.
                void* dataToCopy = NativeGraphicsPlugin.MapBuffer(readback, 0, count * readback->stride);
                // A null mapping skips the fill, but the range is still unmapped.
                if (dataToCopy != null)
                    UnsafeUtility.MemSet(dataToCopy, value, count * readback->stride);

                NativeGraphicsPlugin.UnmapBuffer(readback, 0, count * readback->stride);
            }
        }

        /// <summary>
        /// Only grows. If count is at or below the current count, nothing changes beyond releasing
        /// a pending buffer, e.g. current 100 and count 80.
        /// </summary>
        public static unsafe void RefreshCount(ref NativeReadbackBuffer<T> feedback, uint count, byte value)
        {
            // Free buffer
            if (feedback.bufferToDispose.count > 0) {
                fixed (NativeGraphics.Buffer* buffer = &feedback.bufferToDispose)
                {
                    // Postponed, because copies recorded before the grow may still target the old
                    // buffer.
                    NativeResourceDisposer.Dispose(buffer, DisposeResourceType.Buffer, DisposeType.PostponedToNFrame);
                }
                feedback.bufferToDispose = new NativeGraphics.Buffer();
            }

            if (feedback.readbackBuffer.count < count) {
                // The old buffer is kept rather than freed, because copies recorded into it may
                // not have run yet.
                feedback.bufferToDispose = feedback.readbackBuffer;
                feedback.readbackBuffer = NativeGraphicsPlugin.AllocateAndCreateBuffer(count, (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.BufferUsageFlags.CopyWrite, NativeGraphics.ResourceFlags.None, NativeGraphics.MemoryType.Readback, NativeGraphics.ResourceStageFlags.CopyWrite);

                // Fills every byte of the new buffer's count elements, its full capacity, with
                // value.
                RefreshData(ref feedback, count, value);
            }
        }

        /// <summary>
        /// Frees both buffers immediately after a GPU flush, then resets them, so a second call
        /// frees nothing.
        /// </summary>
        public static unsafe void Dispose(ref NativeReadbackBuffer<T> feedback)
        {
            if (feedback.readbackBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* buffer = &feedback.readbackBuffer)
                {
                    NativeResourceDisposer.Dispose(buffer, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            feedback.readbackBuffer = new NativeGraphics.Buffer();

            if (feedback.bufferToDispose.count > 0)
            {
                fixed (NativeGraphics.Buffer* buffer = &feedback.bufferToDispose)
                {
                    NativeResourceDisposer.Dispose(buffer, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            feedback.bufferToDispose = new NativeGraphics.Buffer();
        }
    }
}
