/*
 * Holds fixed-capacity CPU state that tracks cluster-instanced renderers for ray tracing. That
 * state covers a pool of RaytracingRenderer slots, handle pools for renderers to upload, to add
 * and already resident, instance batch arrays, a visible-renderer list and GPU readback request
 * slots. Create sizes everything from Settings and must run before any use, and Dispose frees the
 * same storage. Jobs receive the state as raw pointers and forward each index to
 * AddRaytracingInstance or CullRenderer, which share counters through those pointers. Readback
 * callbacks copy instance data back and append their own handle to a done list that the struct
 * owns.
 */
using Drasario.Common;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial struct ClusterInstancingRaytracing
    {
        /// <summary>
        /// One GPU-side record per renderer, written through uploadBuffer, whose element size
        /// Create takes from this struct.
        /// </summary>
        public struct RaytracingInstance
        {
            public uint materialIndex;
            public uint shaderIndex;
            public uint vertexOffset; // Vertex offset in the output buffer
            public uint indexOffset; // Index offset in the output buffer
        }

        /// <summary>
        /// Capacities read by Create. rendererInstanceMaxCount sizes the renderer pool, the upload
        /// buffer, the removal list, the three handle pools and tmpRenderers. instanceMaxCount
        /// sizes both batch arrays, and maxGPUBatchRequestCount sizes the readback request pool and
        /// its done list.
        /// </summary>
        public struct Settings
        {
            public uint rendererInstanceMaxCount;
            public uint instanceMaxCount;

            public uint maxGPUBatchRequestCount;
            public uint maxGpuReadbackInstanceCount;
        }

        /// <summary>
        /// Pointers into data owned elsewhere; Dispose only resets this field to default and frees
        /// none of it.
        /// </summary>
        public Input input;
        /// <summary>
        /// Renderer slots, each set to RaytracingRenderer.Empty by Create, so an unused slot reads
        /// as state Empty.
        /// </summary>
        public GraphicsPoolAllocator<RaytracingRenderer> renderers;

        public GraphicsUploadBuffer uploadBuffer;

        public uint instanceCount;
        public uint instanceMaxCount;
        /// <summary>
        /// Both arrays hold instanceMaxCount entries from the persistent allocator and are freed
        /// with that same allocator in Dispose.
        /// </summary>
        public unsafe RaytracingInstanceBatch* instances;
        public unsafe RaytracingInstanceBatch* transientInstances;

        public uint removedCount;
        public uint renderersToRemoveCount;
        public unsafe PendingRemovedRenderer* renderersToRemove;

        /// <summary>
        /// Three pools of renderer handles, each created with rendererInstanceMaxCount capacity.
        /// </summary>
        public GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle> renderersToUpload;
        public GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle> renderersToAddInAs;
        public GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle> renderersResidentInAs;

        public uint tmpRenderersCount;
        /// <summary>
        /// Scratch handle list with room for rendererInstanceMaxCount entries; CullRendererJob
        /// takes a list and counter of this shape as pointers.
        /// </summary>
        public unsafe GraphicsIndexAllocator.AllocationHandle* tmpRenderers;

        /// <summary>
        /// Not taken from Settings; CullRendererJob carries this cap as its own
        /// visibleRendererMaxCount field.
        /// </summary>
        public uint visibleRendererMaxCount;
        public uint visibleRendererCount;
        public unsafe VisibleRenderer* visibleRenderers;

        /// <summary>
        /// One callback object per readback slot. doneReadbackRequests collects the handles of
        /// callbacks whose readback finished, counted by doneReadbackRequestCount.
        /// </summary>
        public GraphicsManagedPoolAllocator<GpuBatchRequestCallback> gpuBatchRequests;
        public uint doneReadbackRequestCount;
        public unsafe GraphicsIndexAllocator.AllocationHandle* doneReadbackRequests;

        /// <summary>
        /// Allocates every buffer with the persistent allocator and returns the struct by value.
        /// Copies of it share the same unmanaged buffers, so only one copy may be disposed, and the
        /// others must not be used afterwards.
        /// </summary>
        public static unsafe ClusterInstancingRaytracing Create(in Input input, in Settings settings)
        {
            ClusterInstancingRaytracing raytracing = new ClusterInstancingRaytracing();
            raytracing.input = input;            
            raytracing.renderers = GraphicsPoolAllocator<RaytracingRenderer>.Create(settings.rendererInstanceMaxCount);

            // Element size is SizeOf<RaytracingInstance>, four uints or 16 bytes, with one element
            // per possible renderer.
            raytracing.uploadBuffer = GraphicsUploadBuffer.Create(settings.rendererInstanceMaxCount, (uint)UnsafeUtility.SizeOf<RaytracingInstance>(), GraphicsUploadBuffer.Flags.None);

            raytracing.instanceCount = 0;
            raytracing.instanceMaxCount = settings.instanceMaxCount;
            raytracing.instances = GraphicsUnsafeUtility.Malloc<RaytracingInstanceBatch>(settings.instanceMaxCount, Allocator.Persistent);
            raytracing.transientInstances = GraphicsUnsafeUtility.Malloc<RaytracingInstanceBatch>(settings.instanceMaxCount, Allocator.Persistent);

            raytracing.removedCount = 0;

            raytracing.renderersToRemoveCount = 0;
            raytracing.renderersToRemove = GraphicsUnsafeUtility.Malloc<PendingRemovedRenderer>(settings.rendererInstanceMaxCount, Allocator.Persistent);

            raytracing.renderersToAddInAs = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Create(settings.rendererInstanceMaxCount);

            raytracing.gpuBatchRequests = GraphicsManagedPoolAllocator<GpuBatchRequestCallback>.Create(settings.maxGPUBatchRequestCount);

            raytracing.doneReadbackRequestCount = 0;
            raytracing.doneReadbackRequests = GraphicsUnsafeUtility.Malloc<GraphicsIndexAllocator.AllocationHandle>(settings.maxGPUBatchRequestCount, Allocator.Persistent);

            raytracing.renderersToUpload = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Create(settings.rendererInstanceMaxCount);

            raytracing.renderersResidentInAs = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Create(settings.rendererInstanceMaxCount);

            raytracing.tmpRenderersCount = 0;
            raytracing.tmpRenderers = GraphicsUnsafeUtility.Malloc<GraphicsIndexAllocator.AllocationHandle>(settings.rendererInstanceMaxCount, Allocator.Persistent);

            raytracing.visibleRendererCount = 0;
            // Hard-coded cap: at most 4096 visible renderers, whatever rendererInstanceMaxCount
            // is.
            raytracing.visibleRendererMaxCount = 4096;
            raytracing.visibleRenderers = GraphicsUnsafeUtility.Malloc<VisibleRenderer>(raytracing.visibleRendererMaxCount, Allocator.Persistent);

            // Writes the pool's backing memory directly, so every slot starts as Empty before any
            // handle is allocated.
            for (uint i = 0; i < settings.rendererInstanceMaxCount; ++i)
            {
                GraphicsPoolAllocator<RaytracingRenderer>.GetMemory(in raytracing.renderers)[i] = RaytracingRenderer.Empty;
            }

            // Each callback gets its own slot index as thisHandle, which it later pushes onto the
            // done list. Its batch index starts at uint.MaxValue and its done-list pointers start
            // null, so those pointers must be set before a readback uses the slot.
            for (uint i = 0; i < raytracing.gpuBatchRequests.allocator.count; ++i)
            {
                raytracing.gpuBatchRequests.memory[i] = new GpuBatchRequestCallback
                {
                    batchHandle = new ClusterInstanceStreamerCPU.BatchHandle { index = uint.MaxValue },
                    instances = default(NativeArray<ClusterInstance>),
                    instanceCount = 0,
                    thisHandle = new GraphicsIndexAllocator.AllocationHandle { index = i },
                    doneReadbackRequestCountPtr = null,
                    doneReadbackRequests = null
                };
            }

            return raytracing;
        }

        /// <summary>
        /// Releases everything Create allocated and resets each field to default, zero or null. A
        /// raw buffer is freed only if its pointer is non-null, and the pointer is nulled
        /// afterwards.
        /// </summary>
        public static unsafe void Dispose(ref ClusterInstancingRaytracing raytracing)
        {
            GraphicsPoolAllocator<RaytracingRenderer>.Dispose(ref raytracing.renderers);
            raytracing.renderers = default(GraphicsPoolAllocator<RaytracingRenderer>);

            raytracing.instanceCount = 0;
            raytracing.instanceMaxCount = 0;
            if (raytracing.instances != null)
            {
                UnsafeUtility.Free(raytracing.instances, Allocator.Persistent);
                raytracing.instances = null;
            }
            if (raytracing.transientInstances != null)
            {
                UnsafeUtility.Free(raytracing.transientInstances, Allocator.Persistent);
                raytracing.transientInstances = null;
            }

            GraphicsUploadBuffer.Dispose(ref raytracing.uploadBuffer);
            raytracing.uploadBuffer = default(GraphicsUploadBuffer);

            raytracing.removedCount = 0;

            raytracing.renderersToRemoveCount = 0;
            if (raytracing.renderersToRemove != null)
            {
                UnsafeUtility.Free(raytracing.renderersToRemove, Allocator.Persistent);
                raytracing.renderersToRemove = null;
            }

            GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Dispose(ref raytracing.renderersToAddInAs);
            raytracing.renderersToAddInAs = default(GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>);

            // Callback arrays are disposed while the pool memory is still reachable, before the
            // pool itself is disposed. Arrays that were never created or have zero length are
            // skipped.
            for (uint i = 0; i < raytracing.gpuBatchRequests.allocator.count; ++i)
            {
                if (raytracing.gpuBatchRequests.memory[i].instances.IsCreated && raytracing.gpuBatchRequests.memory[i].instances.Length > 0)
                {
                    raytracing.gpuBatchRequests.memory[i].instances.Dispose();
                    raytracing.gpuBatchRequests.memory[i].instances = default(NativeArray<ClusterInstance>);
                }
            }

            GraphicsManagedPoolAllocator<GpuBatchRequestCallback>.Dispose(ref raytracing.gpuBatchRequests);
            raytracing.gpuBatchRequests = default(GraphicsManagedPoolAllocator<GpuBatchRequestCallback>);

            if (raytracing.doneReadbackRequests != null)
            {
                UnsafeUtility.Free(raytracing.doneReadbackRequests, Allocator.Persistent);
                raytracing.doneReadbackRequests = null;
            }
            raytracing.doneReadbackRequestCount = 0;

            // Input is only dropped, not freed, since its pointers are not allocated here.
            raytracing.input = default(Input);

            GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Dispose(ref raytracing.renderersToUpload);
            raytracing.renderersToUpload = default(GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>);

            GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Dispose(ref raytracing.renderersResidentInAs);
            raytracing.renderersResidentInAs = default(GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>);

            raytracing.tmpRenderersCount = 0;
            if (raytracing.tmpRenderers != null)
            {
                UnsafeUtility.Free(raytracing.tmpRenderers, Allocator.Persistent);
                raytracing.tmpRenderers = null;
            }

            raytracing.visibleRendererCount = 0;
            if (raytracing.visibleRenderers != null)
            {
                UnsafeUtility.Free(raytracing.visibleRenderers, Allocator.Persistent);
                raytracing.visibleRenderers = null;
            }

            raytracing.trackedBatchCount = 0;
            if (raytracing.trackedBatches != null)
            {
                UnsafeUtility.Free(raytracing.trackedBatches, Allocator.Persistent);
                raytracing.trackedBatches = null;
            }
        }

        /// <summary>
        /// Vertex layout with a single stream of three-float positions.
        /// </summary>
        private static VertexAttributeDescriptor[] vertexAttributeDescriptors = new VertexAttributeDescriptor[]
        {
            new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3)
        };

        public enum RaytracingRendererState
        {
            Empty, WaitingForUpload, Resident
        }

        public enum RendererType
        {
            None, Opaque, Decal
        }

        public enum CullingType
        {
            In, Out
        }

        /// <summary>
        /// Six sequential uints make 24 bytes with no padding, so Hash128.Compute over the struct's
        /// bytes gives equal hashes for equal field values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RaytracingRendererDescription
        {
            public uint lodIndex;
            public uint meshIndex;
            public uint materialIndex;
            public uint shaderIndex;
            public uint indexOffset;
            public uint indexCount;

            public static Hash128 Hash(ref RaytracingRendererDescription desc)
            {
                return Hash128.Compute(ref desc);
            }
        }

        public struct RaytracingRenderer
        {
            /// <summary>
            /// Template for an unused slot, built once by the static constructor. It has a zero
            /// matrix and radius, tlasID int.MaxValue, rendererIndex uint.MaxValue and an Invalid
            /// nextInInstance handle.
            /// </summary>
            public static readonly RaytracingRenderer Empty;

            public RaytracingRendererState state;

            public RendererType type;

            public float4x4 localToWorldMatrix;

            public float radius;

            public int tlasID;
            public uint rendererIndex;

            public RaytracingRendererDescription desc;

            public GraphicsIndexAllocator.AllocationHandle nextInInstance;

            static RaytracingRenderer()
            {
                Empty = new RaytracingRenderer();
                Empty.localToWorldMatrix = float4x4.zero;
                Empty.radius = 0.0f;
                Empty.desc = new RaytracingRendererDescription();
                Empty.tlasID = int.MaxValue;
                Empty.rendererIndex = uint.MaxValue;
                Empty.nextInInstance = GraphicsIndexAllocator.AllocationHandle.Invalid;

                Empty.state = RaytracingRendererState.Empty;
                Empty.type = RendererType.None;
            }
        }

        /// <summary>
        /// Runs AddRaytracingInstance once per job index, passing the index with batchBaseInstance,
        /// sourceFirstInstanceIndex and lodGroupChosen. The pointer fields bypass the job safety
        /// checks, so the pointed-to data must stay alive and untouched by other work until the job
        /// completes.
        /// </summary>
        public struct AddRaytracingInstanceBatchJob : IJobFor
        {
            public uint sourceFirstInstanceIndex;
            public uint lodGroupChosen;

            public uint batchBaseInstance;

            public ClusterInstanceStreamerCPU.BatchHandle batcHdl;

            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe Input input;
            [NativeDisableUnsafePtrRestriction]
            public unsafe GraphicsPoolAllocator<RaytracingRenderer>* renderers;
            [NativeDisableUnsafePtrRestriction]
            public unsafe GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* renderersToUpload;
            [NativeDisableUnsafePtrRestriction]
            public unsafe RaytracingInstanceBatch* instances;
            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe ClusterInstanceStreamerCPU.Batch* batches;
            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe uint* clusterToMeshIndices;
            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe ClusterInstance* sourceInstances;

            unsafe void IJobFor.Execute(int index)
            {
                AddRaytracingInstance(batchBaseInstance, (uint)index, sourceInstances, sourceFirstInstanceIndex, in input, instances, renderers, renderersToUpload, clusterToMeshIndices, lodGroupChosen);
            }
        }        

        // For unity not burst
        private static unsafe bool GetVertexIndexBufferOffsetForRenderer(in RaytracingRenderer renderer, in ClusterMeshStreamer meshStreamer, out UnityEngine.GraphicsBuffer indexGraphicsBuffer, out uint indexOffset, out UnityEngine.GraphicsBuffer vertexGraphicsBuffer, out uint vertexOffset)
        {
            // Takes whichever buffers the defragmented index and vertex allocators currently point
            // at, then pins their managed allocation arrays with fixed so the pointer-based
            // overload can read them.
            ClusterMeshStreamerAllocator.InternalBuffer vertexBuffer = ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(in meshStreamer.allocator.vertices);
            ClusterMeshStreamerAllocator.InternalBuffer indexBuffer = ClusterMeshStreamerAllocator.InternalDefragmentedBuffer.GetCurrent(in meshStreamer.allocator.indices);

            bool result;
            // fixed yields a null pointer for a null or empty array, and the pointer overload
            // receives that null.
            fixed (GraphicsOffsetAllocator.AllocationHandle* indexBufferAllocations = indexBuffer.allocations)
            fixed (GraphicsOffsetAllocator.AllocationHandle* vertexBufferAllocations = vertexBuffer.allocations)
            fixed (IndexVertexOffset* preloadedIndexVertexOffsets = meshStreamer.allocator.preloadedIndexVertexOffsets)
                result = GetVertexIndexBufferOffsetForRenderer(in renderer, indexBufferAllocations, vertexBufferAllocations, preloadedIndexVertexOffsets, meshStreamer.preloadingMode, out indexOffset, out vertexOffset);

            // The graphics buffers are returned even when the lookup fails, so callers must check
            // the result before trusting the offsets.
            indexGraphicsBuffer = indexBuffer.graphicsBuffer;
            vertexGraphicsBuffer = vertexBuffer.graphicsBuffer;
            return result;
        }

        /// <summary>
        /// Per-index culling job that passes its index into rendererPool, plus camera, distance,
        /// axis and mode, on to CullRenderer.
        /// </summary>
        public struct CullRendererJob : IJobFor
        {
            public uint visibleRendererMaxCount;

            public float3 cameraPosition;
            public float distance;
            public float3 supportedAxis;
            /// <summary>
            /// Selects the In or Out culling mode inside CullRenderer.
            /// </summary>
            public CullingType type;

            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* rendererPool;
            [ReadOnly]
            [NativeDisableUnsafePtrRestriction]
            public unsafe GraphicsPoolAllocator<RaytracingRenderer>* renderers;
            [NativeDisableUnsafePtrRestriction]
            public unsafe VisibleRenderer* visibleRenderers;
            /// <summary>
            /// Both counters are shared by all job indices through raw pointers, outside the job
            /// safety system.
            /// </summary>
            [NativeDisableUnsafePtrRestriction]
            public unsafe uint* visibleRendererCount;

            [NativeDisableUnsafePtrRestriction]
            public unsafe GraphicsIndexAllocator.AllocationHandle* tmpRenderers;
            [NativeDisableUnsafePtrRestriction]
            public unsafe uint* tmpRendererCount;

            public unsafe void Execute(int index)
            {
                CullRenderer(rendererPool, (uint)index, visibleRenderers, visibleRendererCount, visibleRendererMaxCount, cameraPosition, distance, supportedAxis, renderers, tmpRenderers, tmpRendererCount, type);
            }
        }

        public static class Uniforms
        {
            /// <summary>
            /// Shader property ID resolved once, when the class is first used.
            /// </summary>
            public static readonly int RaytracingInstancesProperty = Shader.PropertyToID("_RaytracingInstances");
        }

        /// <summary>
        /// Managed readback target for one pooled request slot.
        /// </summary>
        public class GpuBatchRequestCallback
        {
            public ClusterInstanceStreamerCPU.BatchHandle batchHandle;
            public GraphicsIndexAllocator.AllocationHandle thisHandle;
            public unsafe uint* doneReadbackRequestCountPtr;
            public unsafe GraphicsIndexAllocator.AllocationHandle* doneReadbackRequests;
            public NativeArray<ClusterInstance> instances;
            public uint instanceCount;

            public uint batchVersion;

            public unsafe void OnAsyncReadback(AsyncGPUReadbackRequest readbackRequest)
            {
                // A slot whose instances array was never created, or was reset to default, ignores
                // the readback.
                if (!instances.IsCreated)
                {
                    return;
                }

                // On error nothing is copied or recorded.
                if(!readbackRequest.hasError)
                {                    
                    NativeArray<ClusterInstance>.Copy(readbackRequest.GetData<ClusterInstance>(), instances);

                    // The handle is recorded only when the readback width exceeds instanceCount.
                    // The write uses the shared counter as the next index and then increments it,
                    // so with a count of 2 the handle goes to index 2 and the count becomes 3.
                    if (readbackRequest.width > instanceCount)
                    {
                        doneReadbackRequests[(*doneReadbackRequestCountPtr)++] = thisHandle;
                    }
                }
            }
        }

        public static class ProfileMarker
        {
            public static ProfilerMarker CullAS = new ProfilerMarker("ClusterRaytracing.CullAS");
            public static ProfilerMarker Defragment = new ProfilerMarker("ClusterRaytracing.Defragment");
            public static ProfilerMarker AddBatches = new ProfilerMarker("ClusterRaytracing.AddBatches");
            public static ProfilerMarker AddReadbackBatches = new ProfilerMarker("ClusterRaytracing.AddReadbackBatches");
            public static ProfilerMarker RemoveBatches = new ProfilerMarker("ClusterRaytracing.RemoveBatches");
            public static ProfilerMarker UploadInstances = new ProfilerMarker("ClusterRaytracing.UploadInstances");
            public static ProfilerMarker CullInstancesIn = new ProfilerMarker("ClusterRaytracing.CullInstancesIn");
            public static ProfilerMarker CullInstancesOut = new ProfilerMarker("ClusterRaytracing.CullInstancesOut");

            public static ProfilerMarker RTAS_AddInstances = new ProfilerMarker("ClusterRaytracing.RTAS_AddInstances");
            public static ProfilerMarker RTAS_AddInstance = new ProfilerMarker("ClusterRaytracing.RTAS_AddInstance");
            public static ProfilerMarker RTAS_RemoveTooFarInstances = new ProfilerMarker("ClusterRaytracing.RTAS_RemoveTooFarInstances");
            public static ProfilerMarker RTAS_RemoveStreamedOutInstances = new ProfilerMarker("ClusterRaytracing.RTAS_RemoveStreamedOutInstances");
        }

        public struct PendingRemovedRenderer
        {
            public RendererType type;
            public int tlasID;
            public GraphicsIndexAllocator.AllocationHandle handle;
        }

        public struct RaytracingInstanceBatch
        {
            public GraphicsIndexAllocator.AllocationHandle sentinel;
            public uint rendererCount;
            public uint waiting;
        }

        /// <summary>
        /// Raw-pointer copy of ClusterMeshStreamer state, using the same pointer types the pointer
        /// overload of GetVertexIndexBufferOffsetForRenderer takes, so it can be used where managed
        /// arrays cannot.
        /// </summary>
        public struct ClusterMeshStreamerUnsafeInput
        {
            public unsafe ClusterMeshStreamer.LODState* lodStates;
            public unsafe ClusterMeshStreamer.MeshState* meshStates;
            public unsafe GraphicsOffsetAllocator.AllocationHandle* indexBufferAllocations;
            public unsafe GraphicsOffsetAllocator.AllocationHandle* vertexBufferAllocations;
            public unsafe IndexVertexOffset* preloadedIndexVertexOffsets;
            public ClusterMeshStreamer.PreloadingMode preloadingMode;           
        }

        /// <summary>
        /// Pointers with element counts. clusterLocalTransformIndices has no count of its own.
        /// </summary>
        public struct Input
        {
            public unsafe ClusterLODGroupDescription* lodGroups;
            public uint lodGroupCount;
            
            public unsafe ClusterLOD* lods;
            public uint lodCount;

            public unsafe PackedTransform* clusterLocalTransforms;
            public uint clusterLocalTransformCount;

            public unsafe uint* clusterLocalTransformIndices;

            public unsafe PackedCluster* clusters;
            public uint clusterCount;
        }

        public struct VisibleRenderer
        {
            public GraphicsIndexAllocator.AllocationHandle handle;
            public GraphicsIndexAllocator.AllocationHandle poolHandle;
        };
    }
}
