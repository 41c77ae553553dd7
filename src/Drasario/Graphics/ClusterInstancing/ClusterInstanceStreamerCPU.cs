using Drasario.Common;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Graphics.ClusterInstancing
{
    //Basic streamer with no lod culling etc
    public struct ClusterInstanceStreamerCPU
    {
        public enum FeedbackResult
        {
            Failed,
            Success
        }

        public enum FeedbackError
        {
            None,
            InstanceBatchFull,
            InstanceFull
        }

        public struct BatchHandle
        {
            public uint index;
        }

        public struct Feedback
        {
            public FeedbackResult result;
            public FeedbackError error;
            public BatchHandle handle;

            public static Feedback Create(uint index)
            {
                return new Feedback()
                {
                    result = FeedbackResult.Success,
                    error = FeedbackError.None,
                    handle = new BatchHandle()
                    {
                        index = index
                    }
                };
            }

            public static Feedback Create(FeedbackError error)
            {
                return new Feedback()
                {
                    result = FeedbackResult.Failed,
                    error = error,
                    handle = new BatchHandle()
                    {
                        index = uint.MaxValue
                    }
                };
            }
        }

        public unsafe struct Batch
        {
            public uint baseInstance;
            public uint instanceCount;
        };

        public struct Settings
        {
            public uint maxInstanceCount;
            public uint maxBatchCount;
            public bool asyncCommandBuffer;
            public ComputeShader computeShader;
        }

        public Settings settings;
        public GraphicsDoubleBuffering<ClusterInstance> instanceBuffer;

        public uint instanceCount;
        public uint batchCount;
        public uint baseInstanceCount;
        public uint instanceCountBeforeRemoval;

        public bool shouldUpdateBatches;
        public unsafe Batch* batches;
        public unsafe uint* batchIndirectionBuffer;
        public unsafe uint* batchIndirectionIndexBuffer;

        public unsafe uint* freeBatchList;
        public unsafe uint* batchesVersion;
        public unsafe uint* initialBaseInstance;

        public uint defragmentStepCount;
        public unsafe DefragmentStep* defragmentSteps;

        public static unsafe ClusterInstanceStreamerCPU Create(in Settings settings)
        {
            var streamer = new ClusterInstanceStreamerCPU()
            {
                instanceBuffer = GraphicsDoubleBuffering<ClusterInstance>.Create(settings.maxInstanceCount, settings.computeShader, !settings.asyncCommandBuffer),
                batches = Allocate<Batch>(settings.maxBatchCount),
                batchIndirectionBuffer = Allocate<uint>(settings.maxBatchCount),
                batchIndirectionIndexBuffer = Allocate<uint>(settings.maxBatchCount),

                freeBatchList = Allocate<uint>(settings.maxBatchCount),
                batchesVersion = Allocate<uint>(settings.maxBatchCount),

                initialBaseInstance = Allocate<uint>(settings.maxBatchCount),

                shouldUpdateBatches = false,

                settings = settings,
                batchCount = 0,
                instanceCount = 0,
                baseInstanceCount = 0,
                instanceCountBeforeRemoval = 0,

                defragmentStepCount = 0,
                defragmentSteps = Allocate<DefragmentStep>(settings.maxBatchCount),
            };

            for (var i = 0u; i < settings.maxBatchCount; ++i)
            {
                streamer.freeBatchList[i] = i;
                streamer.batchesVersion[i] = 0;
            }

            return streamer;
        }

        public static unsafe void Dispose(ref ClusterInstanceStreamerCPU streamer)
        {
            GraphicsDoubleBuffering<ClusterInstance>.Dispose(ref streamer.instanceBuffer);

            Free(streamer.batches);
            streamer.batches = null;
            Free(streamer.batchIndirectionBuffer);
            streamer.batchIndirectionBuffer = null;
            Free(streamer.batchIndirectionIndexBuffer);
            streamer.batchIndirectionIndexBuffer = null;

            Free(streamer.freeBatchList);
            streamer.freeBatchList = null;
            Free(streamer.batchesVersion);
            streamer.batchesVersion = null;

            Free(streamer.initialBaseInstance);
            streamer.initialBaseInstance = null;

            streamer.shouldUpdateBatches = false;

            streamer.settings = default;

            streamer.batchCount = 0;
            streamer.instanceCount = 0;
            streamer.baseInstanceCount = 0;
            streamer.instanceCountBeforeRemoval = 0;

            streamer.defragmentStepCount = 0;
            Free(streamer.defragmentSteps);
            streamer.defragmentSteps = null;
        }

        public static unsafe Feedback AddInstanceBatch(ref ClusterInstanceStreamerCPU streamer, uint instanceCount)
        {
            if (streamer.batchCount + 1 > streamer.settings.maxBatchCount)
            {
                return Feedback.Create(FeedbackError.InstanceBatchFull);
            }

            if (streamer.baseInstanceCount + instanceCount > streamer.settings.maxInstanceCount)
            {
                return Feedback.Create(FeedbackError.InstanceFull);
            }

            var baseInstance = streamer.baseInstanceCount;

            var indirectionIndex = streamer.batchCount++;
            var index = streamer.freeBatchList[indirectionIndex];

            streamer.batches[index] = new Batch()
            {
                baseInstance = baseInstance,
                instanceCount = instanceCount
            };

            ++streamer.batchesVersion[index];

            streamer.batchIndirectionIndexBuffer[index] = indirectionIndex;
            streamer.batchIndirectionBuffer[indirectionIndex] = index;

            streamer.baseInstanceCount += instanceCount;

            return Feedback.Create(index);
        }

        /// <summary>
        /// The instance range that a live batch holds in the instance buffer now; it moves down when
        /// batches before it are removed.
        /// </summary>
        public static unsafe void ComputeBatch(ref ClusterInstanceStreamerCPU streamer, in BatchHandle handle, out uint firstInstance, out uint instanceCount)
        {
            var batch = streamer.batches[handle.index];
            firstInstance = batch.baseInstance;
            instanceCount = batch.instanceCount;
        }

        /// <summary>
        /// Unlinks a live batch and gives its index back to the free list; the instances after it
        /// are moved down by Defragment.
        /// </summary>
        public static unsafe void RemoveInstanceBatch(ref ClusterInstanceStreamerCPU streamer, in BatchHandle handle)
        {
            var indirectionIndex = handle.index < streamer.settings.maxBatchCount ? streamer.batchIndirectionIndexBuffer[handle.index] : uint.MaxValue;
            if (indirectionIndex >= streamer.batchCount || streamer.batchIndirectionBuffer[indirectionIndex] != handle.index)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterInstanceStreamerCPU), "Removing a batch that is not present");
                return;
            }

            for (var i = indirectionIndex + 1; i < streamer.batchCount; ++i)
            {
                var index = streamer.batchIndirectionBuffer[i];
                streamer.batchIndirectionBuffer[i - 1] = index;
                streamer.batchIndirectionIndexBuffer[index] = i - 1;
            }

            --streamer.batchCount;
            streamer.freeBatchList[streamer.batchCount] = handle.index;
            ++streamer.batchesVersion[handle.index];
            streamer.shouldUpdateBatches = true;
        }

        /// <summary>
        /// Packs the live batches one after the other in their order of addition. The instances
        /// already in the buffer (the first uploadedInstanceCount) are moved by defragment steps;
        /// the batches not uploaded yet only get their new base instance.
        /// </summary>
        public static unsafe void Defragment(ref ClusterInstanceStreamerCPU streamer, CommandBuffer cmdBuffer)
        {
            if (!streamer.shouldUpdateBatches)
            {
                return;
            }

            streamer.instanceCountBeforeRemoval = streamer.instanceCount;
            var uploadedCount = 0u;
            var baseInstance = 0u;
            for (var i = 0u; i < streamer.batchCount; ++i)
            {
                ref var batch = ref streamer.batches[streamer.batchIndirectionBuffer[i]];
                if (batch.baseInstance < streamer.instanceCountBeforeRemoval)
                {
                    if (batch.baseInstance != baseInstance)
                    {
                        streamer.defragmentSteps[streamer.defragmentStepCount++] = new DefragmentStep()
                        {
                            sourceOffset = batch.baseInstance,
                            destOffset = baseInstance,
                            count = batch.instanceCount
                        };
                    }

                    uploadedCount = baseInstance + batch.instanceCount;
                }

                batch.baseInstance = baseInstance;
                baseInstance += batch.instanceCount;
            }

            // Through the shared buffer, so that no step reads a range that another one has
            // already overwritten.
            for (var i = 0u; i < streamer.defragmentStepCount; ++i)
            {
                var step = streamer.defragmentSteps[i];
                GraphicsDoubleBuffering<ClusterInstance>.CopyToShared(in streamer.instanceBuffer, cmdBuffer, step.sourceOffset, step.destOffset, step.count);
            }

            for (var i = 0u; i < streamer.defragmentStepCount; ++i)
            {
                var step = streamer.defragmentSteps[i];
                GraphicsDoubleBuffering<ClusterInstance>.CopyToVideo(in streamer.instanceBuffer, cmdBuffer, step.destOffset, step.destOffset, step.count);
            }

            streamer.defragmentStepCount = 0;
            streamer.instanceCount = uploadedCount;
            streamer.baseInstanceCount = baseInstance;
            streamer.shouldUpdateBatches = false;
        }

        public static void UpdateVideoBufferState(
            ref ClusterInstanceStreamerCPU streamer,
            CommandBuffer cmdBuffer,
            NativeGraphics.ResourceStageFlags askedFlags)
        {
            GraphicsDoubleBuffering<ClusterInstance>.Barrier(ref streamer.instanceBuffer, cmdBuffer, askedFlags);
        }

        public static void CopyInstanceFromNativeArray(ref ClusterInstanceStreamerCPU streamer,
            CommandBuffer cmdBuffer, uint baseInstance, uint instanceCount,
            in NativeArray<ClusterInstance> instances,
            uint instanceOffset)
        {
            if (streamer.instanceCount == baseInstance)
            {
                cmdBuffer.SetBufferData(GetUnityVideoBuffer(streamer), instances,
                    (int)instanceOffset, (int)baseInstance, (int)instanceCount);
                streamer.instanceCount += instanceCount;
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterInstanceStreamerCPU),
                    "Batches should be sent in order");
            }
        }


        public static void CopyInstanceFromGraphicsBuffer(ref ClusterInstanceStreamerCPU streamer,
            CommandBuffer cmdBuffer, uint baseInstance, uint instanceCount,
            in NativeUnityResource.GraphicsBuffer instanceBuffer,
            uint instanceOffset)
        {
            if (streamer.instanceCount == baseInstance)
            {
                GraphicsDoubleBuffering<ClusterInstance>.CopyToVideo(streamer.instanceBuffer, cmdBuffer, instanceBuffer,
                    instanceOffset, baseInstance, instanceCount);
                streamer.instanceCount += instanceCount;
            }
            else
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterInstanceStreamerCPU),
                    "Batches should be sent in order");
            }
        }


        public static GraphicsBuffer GetUnityVideoBuffer(in ClusterInstanceStreamerCPU streamer)
        {
            return GraphicsDoubleBuffering<ClusterInstance>.GetUnityVideoBuffer(streamer.instanceBuffer);
        }

        public static bool BeginFrame(ref ClusterInstanceStreamerCPU streamer)
        {
            streamer.defragmentStepCount = 0;
            return true;
        }

        public static void EndFrame(ref ClusterInstanceStreamerCPU streamer)
        {
        }

        static unsafe T* Allocate<T>(uint count, bool clear = true) where T : unmanaged
        {
            var ptr = GraphicsUnsafeUtility.Malloc<T>(count, Allocator.Persistent);
            if (clear)
            {
                Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemClear(ptr,
                    Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>() * count);
            }

            return ptr;
        }

        static unsafe void Free(void* buffer)
        {
            if (buffer != null)
            {
                GraphicsUnsafeUtility.Free(buffer, Allocator.Persistent);
            }
        }

        public unsafe struct DefragmentStep
        {
            public uint sourceOffset;
            public uint destOffset;
            public uint count;
        }
    }
}
