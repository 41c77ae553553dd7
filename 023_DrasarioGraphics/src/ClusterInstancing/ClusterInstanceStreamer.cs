using UnityEngine;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
    // The instance streamer system is a simple sync CPU ringbuffer streamer.
    // It simply copy data from CPU memory to GPU memory on a per-entry base.
    // It does not manage shader data uploading (textures and constant data)
    public struct ClusterInstanceStreamer
    {
        public ClusterInstanceStreamerCPU system;
        public GraphicsUnsafeStack<ClusterInstance> instancesToAdd;
        public GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle> batchesToRemove;
        public GraphicsUnsafeStack<BatchToAdd> batchesToAdd;
        public GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle> batchesToRemoveNextFrame;
        /// <summary>
        /// One entry per batch slot (maxBatchCount), holding the frame in which that batch was
        /// queued.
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

        public struct GPUBatchDescription
        {
            public unsafe void* getData;
            public unsafe void* finalize;
            /// <summary>
            /// Untyped pointers used as callbacks and context to supply and finish GPU-side
            /// instance data.
            /// </summary>
            public unsafe void* handle;
        }

        public struct BatchToAdd
        {
            public BatchToAddType type;
            public ClusterInstanceStreamerCPU.BatchHandle handle;
            public GPUBatchDescription gpu;
            public CPUBatchDescription cpu;
        }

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
        /// Reserves space in the system first; the instance data is copied onto the stack only if
        /// that succeeds, so a failed request queues nothing and is just logged.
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
                // Indexed by the slot from the handle, which must be below maxBatchCount.
                streamer.batchFrameIndices[feedback.handle.index] = streamer.frameIndex;
            }
            else
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ClusterInstanceStreamer), $"Cannot add CPU instance batch due to {feedback.error}. " +
                    $"Asking for {instanceCount:N00} instances, {streamer.system.instanceCount:N00}/{streamer.system.settings.maxInstanceCount:N00} already present.");
            }

            return feedback;
        }

        public static unsafe ClusterInstanceStreamerCPU.Feedback AddNativeArrayInstanceBatch(ref ClusterInstanceStreamer streamer, in NativeArray<ClusterInstance> instances, uint instanceOffset, uint instanceCount)
        {
            // Uses the array's pointer without a copy into managed memory, so the array has to
            // stay alive until the data is copied onto the stack.
            return AddInstanceBatch(ref streamer, (ClusterInstance*)instances.GetUnsafePtr(), instanceOffset, instanceCount);
        }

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
        /// Only queues the handle; the batch stays live until the queue is processed, and
        /// duplicates are not filtered here.
        /// </summary>
        public static void RemoveInstanceBatch(ref ClusterInstanceStreamer streamer, ClusterInstanceStreamerCPU.BatchHandle handle)
        {
            GraphicsUnsafeStack<ClusterInstanceStreamerCPU.BatchHandle>.AddElement(ref streamer.batchesToRemove, in handle);
        }
    }
}
