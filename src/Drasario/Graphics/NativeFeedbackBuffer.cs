/*
 * Keeps a GPU structured buffer that shaders write into, plus a CPU-readable readback buffer
 * placed at the start of separately allocated readback memory. Create allocates that memory for
 * initialCount elements and either builds both buffers or leaves them empty for a later Refresh.
 * Refresh rebuilds both buffers whenever the readback count differs from the requested size,
 * reuses the memory when it is large enough, and refills the contents. CopyToReadback records a
 * fenced GPU-to-readback copy on a command buffer, and MapRead/UnmapRead then expose the readback
 * bytes on the CPU. Memory that a grow replaces waits in memoryToDispose until the next Refresh
 * hands it to NativeResourceDisposer for a postponed release.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using UnityEngine.Rendering;
using UnityEngine;

namespace Drasario.Graphics
{
    public struct NativeFeedbackBuffer<T> where T : unmanaged
    {
        /// <summary>
        /// Structured lets shaders bind the buffer, and CopySource lets CopyToReadback copy it into
        /// the readback buffer.
        /// </summary>
        public static readonly GraphicsBuffer.Target bufferTargetFlags = GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource | GraphicsBuffer.Target.CopyDestination;
        public NativeUnityResource.GraphicsBuffer buffer;

        // These are native buffer
        public NativeGraphics.Memory readbackMemory;
        /// <summary>
        /// A count of 0 means the view has not been created, and CopyToReadback, Refresh and
        /// Dispose all use count &gt; 0 to decide whether it exists.
        /// </summary>
        public NativeGraphics.Buffer readbackBuffer;

        //Other data
        public ClearBufferCompute clear;
        /// <summary>
        /// Replaced after every recorded copy, and the next copy waits on it first, so copies queue
        /// one after another.
        /// </summary>
        public GraphicsFence fence;
        /// <summary>
        /// A size of 0 means nothing is pending. Refresh releases it with a postponed dispose, and
        /// Dispose releases it at once.
        /// </summary>
        public NativeGraphics.Memory memoryToDispose;

        public static unsafe NativeFeedbackBuffer<T> Create(ComputeShader clearBufferShader, uint initialCount, bool createBufferOnStart)
        {
            NativeFeedbackBuffer<T> feedback = new NativeFeedbackBuffer<T>();
            // Size is in bytes, e.g. initialCount 256 with a 16-byte T gives 4096 bytes. It is
            // allocated even when createBufferOnStart is false, so a later Refresh can reuse it if
            // the size fits.
            feedback.readbackMemory = NativeGraphicsPlugin.AllocateMemory(initialCount * (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.MemoryType.Readback, NativeGraphics.ResourceType.Buffer);
            feedback.clear = ClearBufferCompute.Create(clearBufferShader);
            // Gives the first CopyToReadback a fence to wait on.
            feedback.fence = UnityEngine.Graphics.CreateAsyncGraphicsFence(SynchronisationStage.PixelProcessing);
            feedback.memoryToDispose = new NativeGraphics.Memory();

            if (createBufferOnStart)
            {
                var bufferToCreate = new GraphicsBuffer(bufferTargetFlags, GraphicsBuffer.UsageFlags.None, (int)initialCount, UnsafeUtility.SizeOf<T>());
                bufferToCreate.name = "FeedbackBuffer";
                // The view covers initialCount elements of sizeof(T) bytes at offset 0 of
                // readbackMemory.
                feedback.readbackBuffer = NativeGraphicsPlugin.CreateBuffer(&feedback.readbackMemory, 0, initialCount, (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.BufferUsageFlags.CopyWrite, NativeGraphics.ResourceFlags.None, NativeGraphics.ResourceStageFlags.CopyWrite);
                feedback.buffer = NativeUnityResource.GraphicsBuffer.Create(bufferToCreate);
            }
            else
            {
                // An empty readback view and an invalid GPU buffer make IsValid false, so the
                // first Refresh builds both.
                feedback.readbackBuffer = new NativeGraphics.Buffer();
                feedback.buffer = new NativeUnityResource.GraphicsBuffer();
            }

            return feedback;
        }

        /// <summary>
        /// Records nothing, and leaves the fence unchanged, unless the GPU buffer is valid and the
        /// readback view exists.
        /// </summary>
        public static unsafe void CopyToReadback(ref NativeFeedbackBuffer<T> feedback, CommandBuffer cmdBuffer)
        {
            // Copy buffer to readback
            if (NativeUnityResource.GraphicsBuffer.IsValid(in feedback.buffer) && feedback.readbackBuffer.count > 0)
            {
                // The copy waits for the fence from the previous copy, or from Create, before it
                // reads the GPU buffer.
                cmdBuffer.WaitOnAsyncGraphicsFence(feedback.fence);
                fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
                fixed (NativeGraphics.Buffer* source = &feedback.buffer.native)
                {
                    NativeGraphicsPlugin.CopyEntireBuffer(cmdBuffer, source, readback);
                }
                // A read made after this fence has passed sees the copied data.
                feedback.fence = cmdBuffer.CreateAsyncGraphicsFence(SynchronisationStage.PixelProcessing);
            }
        }

        // Readback
        public static unsafe T* MapRead(in NativeFeedbackBuffer<T> feedback, uint offset, uint size)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                return (T*)NativeGraphicsPlugin.MapBuffer(readback, offset, size);
            }
        }

        public static unsafe T* MapRead(in NativeFeedbackBuffer<T> feedback)
        {
            // Maps the whole view: count times stride bytes, e.g. 100 elements of 12 bytes map
            // 1200 bytes from offset 0.
            return MapRead(feedback, 0, feedback.readbackBuffer.count * feedback.readbackBuffer.stride);
        }

        public static unsafe void UnmapRead(in NativeFeedbackBuffer<T> feedback)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                // Unmaps the same full range that the parameterless MapRead maps, so the two are
                // called as a pair.
                NativeGraphicsPlugin.UnmapBuffer(readback, 0, feedback.readbackBuffer.count * feedback.readbackBuffer.stride);
            }
        }

        // Data content
        static unsafe void RefreshDataToMaxValue(ref NativeFeedbackBuffer<T> feedback, CommandBuffer cmdBuffer)
        {
            fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
            {
                // The readback side is filled at once on the CPU, so a read made before any copy
                // lands sees every byte as 0xFF.
                UnsafeUtility.MemSet(NativeGraphicsPlugin.MapBuffer(readback, 0, readback->count * readback->stride), byte.MaxValue, readback->count * readback->stride);
                NativeGraphicsPlugin.UnmapBuffer(readback, 0, readback->count * readback->stride);
            }

            // The GPU buffer is cleared only when cmdBuffer executes, unlike the readback fill
            // above, which happens immediately.
            ClearBufferCompute.Execute(in feedback.clear, cmdBuffer, feedback.buffer.unity, -1);
        }

        // Resource management
        public static unsafe void Refresh(ref NativeFeedbackBuffer<T> feedback, CommandBuffer cmdBuffer, uint size)
        {
            // Memory retired by the previous grow is released here, one Refresh later. The
            // disposer delays it further so copies still in flight do not lose their target.
            if (feedback.memoryToDispose.size > 0) {
                fixed (NativeGraphics.Memory* memory = &feedback.memoryToDispose)
                {
                    NativeResourceDisposer.Dispose(memory, DisposeResourceType.Memory, DisposeType.PostponedToNFrame);
                }
                feedback.memoryToDispose = new NativeGraphics.Memory();
            }

            unsafe
            {
                // Rebuilds only when the GPU buffer is missing or the readback count differs from
                // size. A shrink also rebuilds the buffers but keeps the larger memory.
                if (!NativeFeedbackBuffer<T>.IsValid(in feedback, size))
                {
                    // Example: size 100 with an 8-byte T needs 800 bytes, so memory of 1024 bytes
                    // is reused and memory of 512 bytes is replaced.
                    if (feedback.readbackMemory.size < size * UnsafeUtility.SizeOf<T>())
                    {
                        // The old memory is not freed here because the old readback view still
                        // lives in it until it is disposed below.
                        feedback.memoryToDispose = feedback.readbackMemory;
                        feedback.readbackMemory = NativeGraphicsPlugin.AllocateMemory(size * (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.MemoryType.Readback, NativeGraphics.ResourceType.Buffer);
                    }

                    if (NativeUnityResource.GraphicsBuffer.IsValid(in feedback.buffer))
                        NativeUnityResource.GraphicsBuffer.Dispose(ref feedback.buffer);

                    var bufferToCreate = new GraphicsBuffer(bufferTargetFlags, GraphicsBuffer.UsageFlags.None, (int)size, UnsafeUtility.SizeOf<T>());
                    bufferToCreate.name = "FeedbackBuffer";
                    feedback.buffer = NativeUnityResource.GraphicsBuffer.Create(bufferToCreate);

                    if (feedback.readbackBuffer.count > 0)
                    {
                        fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
                        {
                            // The flush lets copies already recorded into the old view finish
                            // before it is freed.
                            NativeResourceDisposer.Dispose(readback, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                        }
                    }

                    fixed (NativeGraphics.Memory* memory = &feedback.readbackMemory)
                    {
                        // The new view sits at offset 0 of readbackMemory, which is either the
                        // reused block or the one just allocated.
                        feedback.readbackBuffer = NativeGraphicsPlugin.CreateBuffer(memory, 0, size, (uint)UnsafeUtility.SizeOf<T>(), NativeGraphics.BufferUsageFlags.CopyWrite, NativeGraphics.ResourceFlags.None, NativeGraphics.ResourceStageFlags.CopyWrite);
                    }
                    // Both new buffers are refilled so that no stale or uninitialised data is
                    // read.
                    RefreshDataToMaxValue(ref feedback, cmdBuffer);
                }
            }
        }

        /// <summary>
        /// Needs an exact count match, e.g. a readback count of 128 with size 64 returns false, so
        /// Refresh rebuilds.
        /// </summary>
        public static bool IsValid(in NativeFeedbackBuffer<T> feedback, uint size)
        {
            if (!NativeUnityResource.GraphicsBuffer.IsValid(in feedback.buffer))
                return false;
            if (feedback.readbackBuffer.count != size)
                return false;
            return true;
        }

        /// <summary>
        /// Frees everything at once after a GPU flush. Each native free is guarded by a count or
        /// size check, and each field is reset, so a second call skips those frees.
        /// </summary>
        public static unsafe void Dispose(ref NativeFeedbackBuffer<T> feedback)
        {
            if (NativeUnityResource.GraphicsBuffer.IsValid(in feedback.buffer))
                NativeUnityResource.GraphicsBuffer.Dispose(ref feedback.buffer);
            feedback.buffer = new NativeUnityResource.GraphicsBuffer();

            if (feedback.readbackBuffer.count > 0)
            {
                fixed (NativeGraphics.Buffer* readback = &feedback.readbackBuffer)
                {
                    NativeResourceDisposer.Dispose(readback, DisposeResourceType.Buffer, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            feedback.readbackBuffer = new NativeGraphics.Buffer();

            if (feedback.readbackMemory.size > 0)
            {
                fixed (NativeGraphics.Memory* memory = &feedback.readbackMemory)
                {
                    NativeResourceDisposer.Dispose(memory, DisposeResourceType.Memory, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            feedback.readbackMemory = new NativeGraphics.Memory();

            if (feedback.memoryToDispose.size > 0)
            {
                fixed (NativeGraphics.Memory* memory = &feedback.memoryToDispose)
                {
                    NativeResourceDisposer.Dispose(memory, DisposeResourceType.Memory, DisposeType.ImmediateWithPriorGPUFlush);
                }
            }
            feedback.memoryToDispose = new NativeGraphics.Memory();

            ClearBufferCompute.Dispose(ref feedback.clear);
        }
    }
}
