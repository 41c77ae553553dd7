/*
 * Queues instance-batch additions and removals and applies them once per frame to the GPU instance
 * buffer held by ClusterInstanceStreamerCPU. Each Add method reserves a batch in that system at
 * once and queues a BatchToAdd, with CPU instances pushed onto instancesToAdd. It then stamps the
 * batch slot with frameIndex, while RemoveInstanceBatch only queues a handle. Execute drains the
 * queues in a fixed order, then clears them and advances frameIndex, and the stamps let it defer
 * removing a batch that is still waiting for its copy.
 */
using UnityEngine;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    // The instance streamer system is a simple sync CPU ringbuffer streamer.
    // It simply copy data from CPU memory to GPU memory on a per-entry base.
    // It does not manage shader data uploading (textures and constant data)
    public struct ClusterInstanceStreamer
    {
        /// <summary>
        /// Owns batch allocation and the GPU instance buffer; every queued operation is finally
        /// applied through it.
        /// </summary>
        public ClusterInstanceStreamerCPU system;
        /// <summary>
        /// Instances of queued CPU batches stored back to back; each CPU batch keeps the handle
        /// whose index marks where its run starts.
        /// </summary>
        public GraphicsUnsafeStack<ClusterInstance> instancesToAdd;
        public GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle> batchesToRemove;
        public GraphicsUnsafeStack<BatchToAdd> batchesToAdd;
        /// <summary>
        /// Removals held back one Execute because their batch was still waiting to be copied.
        /// </summary>
        public GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle> batchesToRemoveNextFrame;
        /// <summary>
        /// One frame stamp per batch slot, indexed by handle.index and allocated for
        /// settings.maxBatchCount entries; written whenever a batch is added.
        /// </summary>
        public unsafe ulong* batchFrameIndices;
        public ulong frameIndex;

        public enum BatchToAddType
        {
            CPU,
            GPU
        }

        public struct CPUBatchDescription
        {
            public GraphicsUnsafeStack<ClusterInstance>.Handle instanceHandle;
        }

        /// <summary>
        /// Raw function pointers plus a context pointer: Execute calls getData as
        /// delegate*&lt;void*, out GraphicsBuffer, out uint, bool&gt; and finalize as
        /// delegate*&lt;void*, bool, void&gt;, both with handle as first argument.
        /// </summary>
        public struct GPUBatchDescription
        {
            public unsafe void* getData;
            public unsafe void* finalize;
            public unsafe void* handle;
        }

        public struct BatchToAdd
        {
            public BatchToAddType type;
            public ClusterInstanceStreamerCPU.BatchHandle handle;
            public GPUBatchDescription gpu;
            public CPUBatchDescription cpu;
        }

        /// <summary>
        /// Queue capacities start from the per-frame hints; the frame-stamp array is sized to
        /// settings.maxBatchCount. Dispose must be called to free these persistent allocations.
        /// </summary>
        public static unsafe ClusterInstanceStreamer Create(in ClusterInstanceStreamerCPU.Settings settings, uint initialMaxInstancePerFrame, uint initialMaxBatchPerFrame)
        {
            return new ClusterInstanceStreamer
            {
                system = ClusterInstanceStreamerCPU.Create(in settings),
                instancesToAdd = GraphicsUnsafeStack<ClusterInstance>.Create(initialMaxInstancePerFrame, Allocator.Persistent),
                batchesToAdd = GraphicsUnsafeStack<BatchToAdd>.Create(initialMaxBatchPerFrame, Allocator.Persistent),
                batchesToRemove = GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Create(initialMaxBatchPerFrame, Allocator.Persistent),
                batchesToRemoveNextFrame = GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Create(initialMaxBatchPerFrame, Allocator.Persistent),
                batchFrameIndices = GraphicsUnsafeUtility.Malloc<ulong>(settings.maxBatchCount, Allocator.Persistent),
                frameIndex = 0ul
            };
        }

        public static unsafe void Dispose(ref ClusterInstanceStreamer streamer)
        {
            ClusterInstanceStreamerCPU.Dispose(ref streamer.system);
            GraphicsUnsafeStack<ClusterInstance>.Dispose(ref streamer.instancesToAdd);
            GraphicsUnsafeStack<BatchToAdd>.Dispose(ref streamer.batchesToAdd);
            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Dispose(ref streamer.batchesToRemove);
            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Dispose(ref streamer.batchesToRemoveNextFrame);
            GraphicsUnsafeUtility.Free(streamer.batchFrameIndices, Allocator.Persistent);
            streamer.batchFrameIndices = null;
        }

        /// <summary>
        /// Reserves space in the system first; only on Success are instances[instanceOffset] to
        /// instances[instanceOffset + instanceCount - 1] queued and the batch stamped, so a failed
        /// call only logs and leaves the queues untouched.
        /// </summary>
        public static unsafe ClusterInstanceStreamerCPU.Feedback AddInstanceBatch(ref ClusterInstanceStreamer streamer, in ClusterInstance* instances, uint instanceOffset, uint instanceCount)
        {
            var feedback = ClusterInstanceStreamerCPU.AddInstanceBatch(ref streamer.system, instanceCount);
            if (feedback.result == ClusterInstanceStreamerCPU.FeedbackResult.Success)
            {
                var cpuDesc = new CPUBatchDescription()
                {
                    instanceHandle = GraphicsUnsafeStack<ClusterInstance>.AddElements(
                        ref streamer.instancesToAdd,
                        instances + instanceOffset,
                        instanceCount)
                };

                var batchDesc = new BatchToAdd()
                {
                    type = BatchToAddType.CPU,
                    handle = feedback.handle,
                    cpu = cpuDesc,
                    gpu = default,
                };

                GraphicsUnsafeStack<BatchToAdd>.AddElement(ref streamer.batchesToAdd, in batchDesc);
                // The stamp tells Execute that this batch has not been copied yet if a removal
                // arrives before the next Execute.
                streamer.batchFrameIndices[feedback.handle.index] = streamer.frameIndex;
            }
            else
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ClusterInstanceStreamer), $"Cannot add CPU instance batch due to {feedback.error}. " +
                    $"Asking for {instanceCount:N00} instances, {streamer.system.instanceCount:N00}/{streamer.system.settings.maxInstanceCount:N00} already present.");
            }

            return feedback;
        }

        public static unsafe ClusterInstanceStreamerCPU.Feedback AddArrayInstanceBatch(ref ClusterInstanceStreamer streamer, in ClusterInstance[] instances, uint instanceOffset, uint instanceCount)
        {
            // The instances are copied onto the stack before the array is unpinned.
            fixed (ClusterInstance* ptr = instances)
            {
                return AddInstanceBatch(ref streamer, ptr, instanceOffset, instanceCount);
            }
        }

        public static unsafe ClusterInstanceStreamerCPU.Feedback AddNativeArrayInstanceBatch(ref ClusterInstanceStreamer streamer, in NativeArray<ClusterInstance> instances, uint instanceOffset, uint instanceCount)
        {
            return AddInstanceBatch(ref streamer, (ClusterInstance*)instances.GetUnsafePtr(), instanceOffset, instanceCount);
        }

        /// <summary>
        /// Nothing is copied here: the source is fetched through desc.getData during Execute, so
        /// desc's pointers must stay valid until finalize is called there.
        /// </summary>
        public static unsafe ClusterInstanceStreamerCPU.Feedback AddGraphicsBufferInstanceBatch(ref ClusterInstanceStreamer streamer, in GPUBatchDescription desc, uint instanceCount)
        {
            var feedback = ClusterInstanceStreamerCPU.AddInstanceBatch(ref streamer.system, instanceCount);
            if (feedback.result == ClusterInstanceStreamerCPU.FeedbackResult.Success)
            {
                var batchDesc = new BatchToAdd()
                {
                    type = BatchToAddType.GPU,
                    handle = feedback.handle,
                    cpu = default,
                    gpu = desc,
                };

                GraphicsUnsafeStack<BatchToAdd>.AddElement(ref streamer.batchesToAdd, in batchDesc);
                streamer.batchFrameIndices[feedback.handle.index] = streamer.frameIndex;
            }
            else
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ClusterInstanceStreamer), $"Cannot add GPU instance batch due to {feedback.error}. " +
                    $"Asking for {instanceCount:N00} instances, {streamer.system.instanceCount:N00}/{streamer.system.settings.maxInstanceCount:N00} already present.");
            }

            return feedback;
        }

        /// <summary>
        /// Runs once a frame: removes the batches asked for (a batch queued in this frame is
        /// removed in the next one, after its upload), packs the remaining instances, then copies
        /// the queued batches in their order into the instance buffer. A GPU batch whose data is
        /// not available is removed; its finalize callback is told whether it was uploaded.
        /// </summary>
        public static unsafe void Execute(ref ClusterInstanceStreamer streamer, CommandBuffer cmdBuffer)
        {
            ClusterInstanceStreamerCPU.BeginFrame(ref streamer.system);

            // Removals deferred by the previous call are applied first; their batches went through
            // that call's copy loop.
            for (var i = 0u; i < streamer.batchesToRemoveNextFrame.elementCount; ++i)
            {
                ClusterInstanceStreamerCPU.RemoveInstanceBatch(ref streamer.system, in streamer.batchesToRemoveNextFrame.elements[i]);
            }

            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Clear(ref streamer.batchesToRemoveNextFrame);

            for (var i = 0u; i < streamer.batchesToRemove.elementCount; ++i)
            {
                var handle = streamer.batchesToRemove.elements[i];
                // A stamp equal to frameIndex means the batch was added since the last Execute and
                // still waits in batchesToAdd, so its removal is deferred: added and removed
                // before Execute in frame 5, it is copied in that Execute and removed in the next.
                // Indices at or beyond maxBatchCount skip the stamp lookup and are removed at
                // once.
                if (handle.index < streamer.system.settings.maxBatchCount && streamer.batchFrameIndices[handle.index] == streamer.frameIndex)
                {
                    GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.AddElement(ref streamer.batchesToRemoveNextFrame, in handle);
                }
                else
                {
                    ClusterInstanceStreamerCPU.RemoveInstanceBatch(ref streamer.system, in handle);
                }
            }

            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.Clear(ref streamer.batchesToRemove);

            // The buffer is moved to the copy-write stage here and back to shader read after the
            // loop, so every copy of the frame lies between the two transitions.
            ClusterInstanceStreamerCPU.UpdateVideoBufferState(ref streamer.system, cmdBuffer, NativeGraphics.ResourceStageFlags.CopyWrite);
            // Runs after all removals so remaining instances are packed before ComputeBatch places
            // the new batches.
            ClusterInstanceStreamerCPU.Defragment(ref streamer.system, cmdBuffer);

            // A view over the stack memory with Allocator.None: nothing is allocated or freed, and
            // it must not be used after instancesToAdd is cleared below.
            var instances = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<ClusterInstance>(
                streamer.instancesToAdd.elements, (int)streamer.instancesToAdd.elementCount, Allocator.None);

            for (var i = 0u; i < streamer.batchesToAdd.elementCount; ++i)
            {
                var batch = streamer.batchesToAdd.elements[i];
                // The range reflects the removals and packing done so far, including any earlier
                // failed GPU batch in this loop.
                ClusterInstanceStreamerCPU.ComputeBatch(ref streamer.system, in batch.handle, out var baseInstance, out var instanceCount);

                if (batch.type == BatchToAddType.CPU)
                {
                    ClusterInstanceStreamerCPU.CopyInstanceFromNativeArray(ref streamer.system, cmdBuffer, baseInstance, instanceCount, in instances, batch.cpu.instanceHandle.index);
                    continue;
                }

                var getData = (delegate*<void*, out NativeUnityResource.GraphicsBuffer, out uint, bool>)batch.gpu.getData;
                // getData reports whether the source is ready; only then are buffer and
                // instanceOffset used for the copy.
                var uploaded = getData(batch.gpu.handle, out var buffer, out var instanceOffset);
                if (uploaded)
                {
                    ClusterInstanceStreamerCPU.CopyInstanceFromGraphicsBuffer(ref streamer.system, cmdBuffer, baseInstance, instanceCount, in buffer, instanceOffset);
                }
                else
                {
                    // An unavailable GPU batch is removed and the buffer repacked at once, so
                    // later batches in this loop are placed without its gap.
                    ClusterInstanceStreamerCPU.RemoveInstanceBatch(ref streamer.system, in batch.handle);
                    ClusterInstanceStreamerCPU.Defragment(ref streamer.system, cmdBuffer);
                }

                ((delegate*<void*, bool, void>)batch.gpu.finalize)(batch.gpu.handle, uploaded);
            }

            // Both queues are cleared together; CPU batch indices into instancesToAdd are only
            // valid until this point.
            GraphicsUnsafeStack<BatchToAdd>.Clear(ref streamer.batchesToAdd);
            GraphicsUnsafeStack<ClusterInstance>.Clear(ref streamer.instancesToAdd);

            ClusterInstanceStreamerCPU.UpdateVideoBufferState(ref streamer.system, cmdBuffer, NativeGraphics.ResourceStageFlags.ShaderRead);
            ClusterInstanceStreamerCPU.EndFrame(ref streamer.system);
            ++streamer.frameIndex;
        }

        /// <summary>
        /// Only queues the handle; Execute removes the batch, one call later if it was added since
        /// the last Execute.
        /// </summary>
        public static void RemoveInstanceBatch(ref ClusterInstanceStreamer streamer, ClusterInstanceStreamerCPU.BatchHandle handle)
        {
            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.AddElement(ref streamer.batchesToRemove, in handle);
        }
    }
}
