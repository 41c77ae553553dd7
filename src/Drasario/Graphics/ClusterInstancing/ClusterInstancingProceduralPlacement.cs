/*
 * Runs a static, pooled request system that turns procedural placement data into cluster instances
 * on the GPU. Initialize builds the populate pipeline, a fixed pool of CPU requests, per-layer
 * parameters and a smaller pool of GPU slots, each with its own instance buffer and two-element
 * count buffer. LaunchRequest puts a request in WaitForProcessing. ProcessRequest moves it to
 * Processing once a GPU slot is free, records the populate compute work and enqueues an async
 * readback of the count. A Processed request is read through GetProcessedRequestData, and
 * FinalizeRequest frees its GPU slot and marks it Uploaded. ResolveRequest removes any uploaded
 * batch and returns the slot to Available; every method shares the static pools, so Initialize
 * comes first and Dispose last.
 */
using System;
using Drasario.Common;
using Drasario.Graphics.ProceduralPlacement;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

using GraphicsBuffer = UnityEngine.GraphicsBuffer;
using Object = UnityEngine.Object;

namespace Drasario.Graphics.ClusterInstancing
{
    public static partial class ClusterInstancingProceduralPlacement
    {
        #region Requests

        /// <summary>
        /// Identifies a kind of request by the hash of its name only, as built in
        /// CreateRequestType; AreEquals compares nothing else, so two names whose hash codes match
        /// count as the same type.
        /// </summary>
        public struct RequestType
        {
            public int hashCode;

            public static bool AreEquals(RequestType a, RequestType b)
            {
                return a.hashCode == b.hashCode;
            }
        }

        /// <summary>
        /// Caller-held reference to a slot in the request pool; it counts as valid only while its
        /// allocation index differs from uint.MaxValue, which ResolveRequest restores by assigning
        /// Invalid.
        /// </summary>
        public struct RequestHandle
        {
            public GraphicsIndexAllocator.AllocationHandle allocation;

            public static readonly RequestHandle Invalid = new()
            {
                allocation = GraphicsIndexAllocator.AllocationHandle.Invalid,
            };

            public static bool IsValid(in RequestHandle handle)
            {
                return handle.allocation.index != uint.MaxValue;
            }
        }

        /// <summary>
        /// Lifecycle of a pooled request: LaunchRequest sets WaitForProcessing, ProcessRequest sets
        /// Processing, FinalizeRequest moves Processed to Uploaded on success, and ResolveRequest
        /// returns any state to Available.
        /// </summary>
        public enum RequestState
        {
            Available,
            WaitForProcessing,
            Processing,
            Processed,
            Uploaded
        }

        /// <summary>
        /// One GPU slot of the compute pool; its buffers are created once in Initialize and reused
        /// by every request that borrows the slot.
        /// </summary>
        public struct GPURequest
        {
            // Instance buffer.
            public NativeUnityResource.GraphicsBuffer instanceBuffer;
            /// <summary>
            /// Holds two uints written by the populate pass; ProcessRequest enqueues an async
            /// readback of it right after recording the compute work.
            /// </summary>
            public GraphicsBuffer instanceCountBuffer;

            public static bool IsValid(in GPURequest request)
            {
                return request.instanceCountBuffer != null && request.instanceCountBuffer != null;
            }

            public static GPURequest Create(uint maxInstanceCount)
            {
                GPURequest request = default;

                // Sized for maxInstancePerCompute ClusterInstance elements, 8192 with the loader
                // defaults; CopySource allows the buffer to be copied from as well as bound as
                // structured data.
                var instanceBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopySource,
                    (int) maxInstanceCount,
                    UnsafeUtility.SizeOf<ClusterInstance>());
                instanceBuffer.name = "ClusterInstanceBuffer";
                request.instanceBuffer = NativeUnityResource.GraphicsBuffer.Create(instanceBuffer);

                request.instanceCountBuffer =
                    new GraphicsBuffer(GraphicsBuffer.Target.Structured, 2, sizeof(uint));
                request.instanceCountBuffer.name = "instanceCountBuffer";

                return request;
            }

            public static void Dispose(ref GPURequest request)
            {
                // We explicitly destroy the buffer because Unity only releases GPU resources
                //   on the next engine update, which can lead to temporary resource hogging.
                if (request.instanceCountBuffer != null)
                {
                    request.instanceCountBuffer.Dispose();
                    request.instanceCountBuffer = null;
                }

                if (NativeUnityResource.GraphicsBuffer.IsValid(in request.instanceBuffer))
                {
                    NativeUnityResource.GraphicsBuffer.Dispose(ref request.instanceBuffer);
                    request.instanceBuffer = default;
                }
            }
        }

        /// <summary>
        /// CPU-side record of one request; batch and gpuAllocation carry index uint.MaxValue or
        /// Invalid while nothing is held, and instanceCount must be above zero for
        /// GetProcessedRequestData to hand out the buffer.
        /// </summary>
        public struct Request
        {
            // Data provided by user,
            //   Should be forwared in loader.
            public ulong userData;
            public RequestType type;
            public RequestState state;
            public ClusterInstanceStreamerCPU.BatchHandle batch;
            public GraphicsIndexAllocator.AllocationHandle gpuAllocation;
            public uint instanceCount;
        }

        /// <summary>
        /// Kernel names handed to the populate pipeline; they have to match kernels in the compute
        /// shader passed to Initialize.
        /// </summary>
        public static class Kernels
        {
            public const string ResetBuffer = "ResetBuffer";
            public const string OrderedDithering = "OrderedDithering";
            public const string SetupIndirectArgs = "SetupIndirectArgs";
            public const string ComputeMatrices = "ComputeMatrices";
        }

        /// <summary>
        /// The request pool is sized by maxRequestCount and the GPU slot pool by
        /// maxConcurrentComputeCount, so no more requests than that second count can hold a GPU
        /// slot at once.
        /// </summary>
        public static GraphicsPoolAllocator<Request> requests;
        public static ProceduralPlacementPopulate populate;
        public static GraphicsManagedPoolAllocator<GPURequest> gpuRequests;

        #endregion

        #region Layer Parameters

        /// <summary>
        /// Per-layer settings indexed by layer, filled in Initialize from the layer descriptions;
        /// QualityIndex takes the layer's importance value.
        /// </summary>
        public struct LayerParams
        {
            public int QualityIndex;
            public float CullingDistance;
        }

        public static NativeArray<LayerParams> layerParams;
        #endregion

        public static unsafe void Initialize(ProceduralPlacementData data,
            ProceduralPlacementDataDescription dataDesc,
            ComputeShader shader, int seed, uint maxRequestCount, uint maxConcurrentComputeCount,
            uint maxInstancePerCompute)
        {
            // Invalid data makes Initialize return before any static is assigned, so the pools
            // keep whatever state they had.
            if (!ProceduralPlacementData.IsValid(in data, in dataDesc))
            {
                return;
            }

            // One shader serves both the matrix and discretize stages, and layerCountPerBatch is
            // the full layer count of the data description.
            var populateSettings = new ProceduralPlacementPopulate.Settings()
            {
                computeMatrixShader = shader,
                discretizeShader = shader,
                layerCountPerBatch = (uint) dataDesc.layerCount,
                seed = seed,
                computeKernels = new ProceduralPlacementComputeMatrix.Kernels()
                {
                    computeMatrices = Kernels.ComputeMatrices,
                    setupIndirectArgs = Kernels.SetupIndirectArgs
                },
                discretizeKernels = new ProceduralPlacementDiscretize.Kernels()
                {
                    orderedDiterhing = Kernels.OrderedDithering,
                    resetBuffer = Kernels.ResetBuffer
                }
            };

            populate = ProceduralPlacementPopulate.Create(in populateSettings, in data, in dataDesc);

            // Create generator.
            requests = GraphicsPoolAllocator<Request>.Create(maxRequestCount);

            // Persistent allocation; Dispose releases it.
            layerParams = new NativeArray<LayerParams>(dataDesc.layerCount, Allocator.Persistent);

            for (int i = 0; i < dataDesc.layerCount; i++)
            {
                var importance = data.layerDescriptions[i].importance;
                var cullingDistance = data.layerDescriptions[i].cullingDistance;

                layerParams[i] = new LayerParams()
                {
                    QualityIndex = importance,
                    CullingDistance = cullingDistance
                };
            }
            // Reset all requests.
            for (int i = 0; i < requests.allocator.count; i++)
            {
                // Every slot starts Available with no batch, GPU slot, user data or instances,
                // reached by offsetting the pool's raw memory pointer.
                var request = requests.memory + i;
                request->batch.index = uint.MaxValue;
                request->gpuAllocation = GraphicsIndexAllocator.AllocationHandle.Invalid;
                request->state = RequestState.Available;
                request->userData = 0;
                request->type.hashCode = 0;
                request->instanceCount = 0;
            }

            // Create GPU requests.
            gpuRequests = GraphicsManagedPoolAllocator<GPURequest>.Create(maxConcurrentComputeCount);
            // Each GPU slot gets its buffers here so ProcessRequest never allocates GPU memory;
            // with the loader defaults that is 16 slots of 8192 instances each.
            for (int i = 0; i < gpuRequests.allocator.count; i++)
            {
                gpuRequests.memory[i] = GPURequest.Create(maxInstancePerCompute);
            }
        }

        /// <summary>
        /// Releases layer parameters, the populate pipeline and the request pool, then each GPU
        /// slot's buffers before the slot pool, because those buffers are reached through the
        /// pool's memory.
        /// </summary>
        public static void Dispose()
        {
            // Dispose parameters.
            GraphicsHelper.DisposeNativeArray(ref layerParams);
            
            ProceduralPlacementPopulate.Dispose(ref populate);
            
            GraphicsPoolAllocator<Request>.Dispose(ref requests);
            for (int i = 0; i < gpuRequests.allocator.count; i++)
            {
                GPURequest.Dispose(ref gpuRequests.memory[i]);
            }

            GraphicsManagedPoolAllocator<GPURequest>.Dispose(ref gpuRequests);
        }

        public static unsafe bool IsValid()
        {
            // True only when both pools exist and are non-empty; the other entry points return
            // early when it is false.
            return requests.memory != null && requests.allocator.count > 0 && gpuRequests.memory != null &&
                   gpuRequests.allocator.count != 0;
        }

        public static RequestType CreateRequestType(string name)
        {
            return new RequestType {hashCode = name.GetHashCode()};
        }

        public static uint GetRunningRequestCount()
        {
            // Counts pool slots currently allocated, whatever their state.
            return GraphicsPoolAllocator<Request>.AllocatedCount(in requests);
        }

        public static uint GetTotalRequestCount()
        {
            return requests.allocator.count;
        }

        public static unsafe Request* GetRequest(uint index)
        {
            // Returns null past the end of the pool but does not check that the slot is allocated.
            return index < requests.allocator.count ? (requests.memory + index) : null;
        }

        /// <summary>
        /// Returns Invalid when the system is not initialized or the pool is full, logging only the
        /// full case; with 512 slots, the 513th launch without any resolve gets Invalid.
        /// </summary>
        public static unsafe RequestHandle LaunchRequest(ulong userData, RequestType type)
        {
            var handle = new RequestHandle {allocation = GraphicsIndexAllocator.AllocationHandle.Invalid};

            if (IsValid())
            {
                if (GraphicsPoolAllocator<Request>.HasSpace(in requests))
                {
                    var allocation = GraphicsPoolAllocator<Request>.Allocate(ref requests, out Request* request);
                    // The slot is cleared before type and userData are stored so nothing from a
                    // previous request carries over.
                    request->batch.index = uint.MaxValue;
                    request->gpuAllocation = GraphicsIndexAllocator.AllocationHandle.Invalid;
                    request->userData = 0;
                    request->instanceCount = 0;
                    request->type = type;
                    request->userData = userData;
                    request->state = RequestState.WaitForProcessing;
                    handle.allocation = allocation;
                }
                else
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(
                        "ProceduralPlacement",
                        $"Too much request. Procedural renderers will not be instantiated for this {userData}.");
                }
            }

            return handle;
        }

        /// <summary>
        /// Acts only on a handle the pool recognizes, otherwise leaving it unchanged; a state or
        /// userData mismatch is logged, yet the slot is still torn down and freed.
        /// </summary>
        public static unsafe void ResolveRequest(ref RequestHandle handle, ulong userData)
        {
            if (!IsValid())
            {
                return;
            }

            if (GraphicsPoolAllocator<Request>.CheckAllocation(in requests, handle.allocation))
            {
                var request = GraphicsPoolAllocator<Request>.GetAllocated(in requests, in handle.allocation);

                if (request->state == RequestState.Available || request->userData != userData)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(
                        "ProceduralPlacement",
                        $"Request {handle.allocation.index} is invalid for {userData}");
                }

                if (request->state == RequestState.Uploaded)
                {
                    // Only uploaded requests own a batch in ClusterInstancing, so only they remove
                    // one.
                    ClusterInstancing.RemoveInstanceBatch(in request->batch);
                }

                // Should not go there but cleanup anyway.
                if (request->gpuAllocation.index != uint.MaxValue)
                {
                    GraphicsManagedPoolAllocator<GPURequest>.Free(ref gpuRequests, in request->gpuAllocation);
                }

                // Reset.
                request->state = RequestState.Available;
                request->userData = uint.MaxValue;
                request->batch = default;
                request->gpuAllocation = GraphicsIndexAllocator.AllocationHandle.Invalid;
                request->instanceCount = 0;

                GraphicsPoolAllocator<Request>.Free(ref requests, in handle.allocation);

                // Invalidating the caller's handle keeps it from resolving the same slot twice.
                handle = RequestHandle.Invalid;
            }
        }

        /// <summary>
        /// Records populate work for one request if a GPU slot is free; with no free slot nothing
        /// happens and the request keeps its state, so a later call can process it.
        /// </summary>
        public static unsafe void ProcessRequest(CommandBuffer cmdBuffer,
            Request* request, ref ProceduralPlacementPopulate.InputData inputData, uint layerIndex,
            ProceduralPlacementQuality.LayerQuality layerQuality)
        {
            if (GraphicsManagedPoolAllocator<GPURequest>.HasSpace(in gpuRequests))
            {
                // We can all we want, what we need is a free slot. 
                var requestAllocation = GraphicsPoolAllocator<Request>.GetAllocationHandle(in requests, request);
                ref var gpuRequest =
                    ref GraphicsManagedPoolAllocator<GPURequest>.Allocate(ref gpuRequests, out var gpuAllocation);
                if (!GPURequest.IsValid(in gpuRequest))
                {
                    return;
                }

                // Setup instance buffer.
                inputData.instanceBuffer = gpuRequest.instanceBuffer.unity;
                // Setup count buffer.
                inputData.instanceCountBuffer = gpuRequest.instanceCountBuffer;
                // Setup ID.
                inputData.instanceID = requestAllocation.index;
                inputData.layerIndex = layerIndex;

                // State and GPU slot are stored before the work is recorded; FinalizeRequest and
                // ResolveRequest free the slot through gpuAllocation.
                request->state = RequestState.Processing;
                request->gpuAllocation = gpuAllocation;

                ProceduralPlacementPopulate.Execute(in populate, cmdBuffer, in inputData, layerQuality);
                // Recorded on the same command buffer after Execute, so the readback sees the
                // count once the compute work has run; OnAsyncReadback receives the result.
                cmdBuffer.RequestAsyncReadback(inputData.instanceCountBuffer,
                    OnAsyncReadback);
            }
        }

        /// <summary>
        /// Hands out the instance buffer only for a Processed request with at least one instance
        /// while ClusterInstancing is valid; instanceOffset stays 0 on every path, and the buffer
        /// is tied to the request's GPU slot, which FinalizeRequest releases.
        /// </summary>
        public static unsafe bool GetProcessedRequestData(void* handle,
            out NativeUnityResource.GraphicsBuffer buffer, out uint instanceOffset)
        {
            buffer = default;
            instanceOffset = 0;

            if (!IsValid())
            {
                return false;
            }

            // handle is read as a pointer to a Request in the pool, not as a RequestHandle.
            var request = (Request*) handle;

            if (request->state == RequestState.Processed && request->instanceCount > 0)
            {
                if (!ClusterInstancing.IsValid())
                {
                    return false;
                }

                // Worker thread access.
                ref var gpuRequest =
                    ref GraphicsManagedPoolAllocator<GPURequest>.GetAllocated(in gpuRequests, in request->gpuAllocation);

                buffer = gpuRequest.instanceBuffer;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Acts only on Processed requests: success moves them to Uploaded, which makes
        /// ResolveRequest remove their batch; on failure the state is left as it was, and in both
        /// cases the GPU slot goes back to the pool.
        /// </summary>
        public static unsafe void FinalizeRequest(void* handle, bool success)
        {
            if (!IsValid())
            {
                return;
            }

            var request = (Request*) handle;

            if (request->state == RequestState.Processed)
            {
                if (!ClusterInstancing.IsValid())
                {
                    return;
                }
                
                ref var gpuRequest =
                    ref GraphicsManagedPoolAllocator<GPURequest>.GetAllocated(in gpuRequests, in request->gpuAllocation);
                if (success)
                {
                    request->state = RequestState.Uploaded;
                }

                GraphicsManagedPoolAllocator<GPURequest>.Free(ref gpuRequests, in request->gpuAllocation);
                // Marking the slot Invalid stops ResolveRequest from freeing it a second time.
                request->gpuAllocation = GraphicsIndexAllocator.AllocationHandle.Invalid;
            }
        }
    }
}
