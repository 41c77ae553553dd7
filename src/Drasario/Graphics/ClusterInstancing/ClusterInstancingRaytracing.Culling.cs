/*
 * Keeps ray tracing acceleration structures matched to a streamed set of cluster instances, one
 * CullAS call at a time. The passes run in a fixed order. First renderers of changed batches are
 * dropped and surviving instance slots are moved to their batches' new positions. Then GPU
 * readbacks of new batches are requested and finished readbacks are turned into renderers. Next
 * renderer data is uploaded and queued removals are applied. Finally near renderers are added and
 * far ones pulled out. Each renderer lives in the renderers pool, and its handle sits in one of
 * three lists (to upload, to add, resident), with rendererIndex naming its entry in that list.
 */
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial struct ClusterInstancingRaytracing
    {
        /// <summary>
        /// LOD of a group that the ray traced renderers are built from; clamped to the group's
        /// last (coarsest) LOD.
        /// </summary>
        private const uint RaytracingLODIndex = uint.MaxValue;

        /// <summary>
        /// What the ray tracing holds of one batch of the instance streamer: the batch version it
        /// was read at and its place in the instance buffer. Version 0 means not held.
        /// </summary>
        public struct TrackedBatch
        {
            /// <summary>
            /// Compared on every call with the streamer's batchesVersion at the same batch index.
            /// Any difference drops every renderer the batch had.
            /// </summary>
            public uint version;
            /// <summary>
            /// First instance slot of the batch when last seen. The defragment pass rewrites it
            /// whenever the streamer moves the batch.
            /// </summary>
            public uint baseInstance;
            public uint instanceCount;
        }

        /// <summary>
        /// Length of trackedBatches, set on first use to the streamer's maxBatchCount. Batch
        /// indices index the array directly.
        /// </summary>
        public uint trackedBatchCount;
        /// <summary>
        /// Persistent unmanaged array, allocated lazily by CullAS; null means it has not been
        /// created yet.
        /// </summary>
        public unsafe TrackedBatch* trackedBatches;

        /// <summary>
        /// Keeps the acceleration structures in step with the instance streamer: renderers of
        /// removed batches leave, those of moved batches follow their instances, new batches are
        /// read back from the instance buffer and turned into one renderer per run of clusters
        /// sharing mesh, material, shader and local transform. Renderers whose mesh is in the mesh
        /// buffers are uploaded, then added within distanceIn of the camera and removed beyond
        /// distanceOut (distances along supportedAxis). Decal shaded renderers go to decalRTAS.
        /// Returns the number of renderers in rtas (x) and in decalRTAS (y).
        /// </summary>
        public static unsafe int2 CullAS(ref ClusterInstancingRaytracing raytracing,
            RayTracingAccelerationStructure rtas, RayTracingAccelerationStructure decalRTAS, Shader decalShader,
            Vector3 cameraPosition, Vector3 supportedAxis, float distanceIn, float distanceOut,
            ref ClusterComponent component, ref ClusterInstanceStreamer instanceStreamer, ref ClusterMeshStreamer meshStreamer,
            CommandBuffer cmdBuffer)
        {
            // Taken by ref so the streamer's batch tables are read in place rather than from a
            // copy of the struct.
            ref var system = ref instanceStreamer.system;
            // First-call allocation. Zeroing gives every entry version 0, so all live batches
            // start untracked and are requested by the add pass.
            if (raytracing.trackedBatches == null)
            {
                raytracing.trackedBatchCount = system.settings.maxBatchCount;
                raytracing.trackedBatches = GraphicsUnsafeUtility.Malloc<TrackedBatch>(raytracing.trackedBatchCount, Allocator.Persistent);
                UnsafeUtility.MemClear(raytracing.trackedBatches, raytracing.trackedBatchCount * UnsafeUtility.SizeOf<TrackedBatch>());
            }

            using (ProfileMarker.RemoveBatches.Auto())
            {
                raytracing.removedCount = 0;
                // Snapshot of the slot array before it is rewritten below. The removal loop reads
                // old slots from it, and the defragment pass copies surviving slots back out of
                // it.
                UnsafeUtility.MemCpy(raytracing.transientInstances, raytracing.instances, raytracing.instanceCount * UnsafeUtility.SizeOf<RaytracingInstanceBatch>());
                for (uint i = 0; i < raytracing.trackedBatchCount; ++i)
                {
                    ref var tracked = ref raytracing.trackedBatches[i];
                    // A tracked batch whose version no longer matches was changed by the streamer.
                    // All its renderers are released and its entry untracked, so the add pass
                    // reads the batch back again.
                    if (tracked.version != 0 && tracked.version != system.batchesVersion[i])
                    {
                        // Walks the old slot range from the snapshot, because the batch's current
                        // slots may differ.
                        for (uint slot = tracked.baseInstance; slot < tracked.baseInstance + tracked.instanceCount; ++slot)
                        {
                            RemoveInstanceRenderers(ref raytracing, ref raytracing.transientInstances[slot]);
                        }
                        // Default sets version 0, freeing the entry for a fresh request.
                        tracked = default;
                    }
                }
            }

            using (ProfileMarker.Defragment.Auto())
            {
                // All slots are emptied first, so any slot not refilled from a surviving batch
                // ends up with no renderer chain and not waiting.
                var empty = new RaytracingInstanceBatch { sentinel = GraphicsIndexAllocator.AllocationHandle.Invalid, rendererCount = 0, waiting = 0 };
                // Clamped to the ray tracing capacity; the add pass skips batches that reach past
                // this count.
                raytracing.instanceCount = math.min(system.instanceCount, raytracing.instanceMaxCount);
                for (uint slot = 0; slot < raytracing.instanceCount; ++slot)
                {
                    raytracing.instances[slot] = empty;
                }

                for (uint i = 0; i < raytracing.trackedBatchCount; ++i)
                {
                    ref var tracked = ref raytracing.trackedBatches[i];
                    if (tracked.version == 0)
                        continue;

                    // The batch's current position. If it differs from the tracked one, the batch
                    // moved and its slots follow: a 3-instance batch moved from slot 10 to 4
                    // copies snapshot slots 10..12 into 4..6. Renderer handles stay the same.
                    uint baseInstance = system.batches[i].baseInstance;
                    UnsafeUtility.MemCpy(raytracing.instances + baseInstance, raytracing.transientInstances + tracked.baseInstance, tracked.instanceCount * UnsafeUtility.SizeOf<RaytracingInstanceBatch>());
                    tracked.baseInstance = baseInstance;
                }
            }

            using (ProfileMarker.AddBatches.Auto())
            {
                // Readbacks copy straight from the streamer's GPU instance buffer; the offsets and
                // sizes below are in bytes.
                var instanceBuffer = ClusterInstanceStreamerCPU.GetUnityVideoBuffer(in system);
                int instanceStride = UnsafeUtility.SizeOf<ClusterInstance>();
                for (uint i = 0; i < system.batchCount; ++i)
                {
                    // Live batches come through the indirection list. The resulting index is the
                    // batch slot used for batches, batchesVersion and trackedBatches.
                    uint index = system.batchIndirectionBuffer[i];
                    var batch = system.batches[index];
                    ref var tracked = ref raytracing.trackedBatches[index];
                    // Skips batches already tracked (including those whose readback is still in
                    // flight), empty batches, batches past the clamped instance count, and
                    // everything once the request pool is full. Skipped batches stay untracked and
                    // are tried again on a later call.
                    if (tracked.version != 0 || batch.instanceCount == 0 || batch.baseInstance + batch.instanceCount > raytracing.instanceCount
                        || !GraphicsManagedPoolAllocator<GpuBatchRequestCallback>.HasSpace(in raytracing.gpuBatchRequests))
                        continue;

                    // Each request owns a persistent NativeArray for the readback data, which is
                    // disposed once its completion is handled below.
                    var request = GraphicsManagedPoolAllocator<GpuBatchRequestCallback>.Allocate(ref raytracing.gpuBatchRequests, out _);
                    request.batchHandle = new ClusterInstanceStreamerCPU.BatchHandle { index = index };
                    // The version at request time lets the completion pass drop data if the batch
                    // changed while the readback was in flight.
                    request.batchVersion = system.batchesVersion[index];
                    request.instanceCount = batch.instanceCount;
                    request.instances = new NativeArray<ClusterInstance>((int)batch.instanceCount, Allocator.Persistent);
                    // Hands the request the counter and list that the completion pass below reads.
                    request.doneReadbackRequestCountPtr = (uint*)UnsafeUtility.AddressOf(ref raytracing.doneReadbackRequestCount);
                    request.doneReadbackRequests = raytracing.doneReadbackRequests;

                    // Tracked at once, before any data arrives, so later calls do not request the
                    // same batch again while it is pending.
                    tracked = new TrackedBatch { version = request.batchVersion, baseInstance = batch.baseInstance, instanceCount = batch.instanceCount };
                    // Each instance slot of the batch is flagged as waiting for its readback.
                    for (uint slot = batch.baseInstance; slot < batch.baseInstance + batch.instanceCount; ++slot)
                        raytracing.instances[slot].waiting = 1;

                    // Byte range of the batch: with a 64-byte stride, base 10 and count 3, this
                    // reads 192 bytes from byte 640. Completion is asynchronous, so the data is
                    // used on a later call.
                    AsyncGPUReadback.Request(instanceBuffer, (int)batch.instanceCount * instanceStride, (int)batch.baseInstance * instanceStride, request.OnAsyncReadback);
                }
            }

            using (ProfileMarker.AddReadbackBatches.Auto())
            {
                // Handles readbacks finished since the previous call. The counter is reset
                // afterwards, so each is handled once.
                for (uint i = 0; i < raytracing.doneReadbackRequestCount; ++i)
                {
                    var handle = raytracing.doneReadbackRequests[i];
                    var request = raytracing.gpuBatchRequests.memory[handle.index];
                    ref var tracked = ref raytracing.trackedBatches[request.batchHandle.index];
                    // Only data whose version still matches its tracked entry becomes renderers. A
                    // batch changed meanwhile had its entry reset in the removal pass, so its
                    // stale data is dropped and a new request follows.
                    if (tracked.version == request.batchVersion)
                    {
                        // The job receives raw pointers into these struct fields, so they stay
                        // pinned until the job has completed inside the block.
                        fixed (GraphicsPoolAllocator<RaytracingRenderer>* renderers = &raytracing.renderers)
                        fixed (GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* renderersToUpload = &raytracing.renderersToUpload)
                        fixed (uint* clusterToMeshIndices = meshStreamer.clusterToMeshIndices)
                        {
                            // Builds from the coarsest LOD (RaytracingLODIndex) and at the batch's
                            // current base slot, which the defragment pass keeps up to date.
                            var job = new AddRaytracingInstanceBatchJob
                            {
                                sourceFirstInstanceIndex = 0,
                                lodGroupChosen = RaytracingLODIndex,
                                batchBaseInstance = tracked.baseInstance,
                                batcHdl = request.batchHandle,
                                input = raytracing.input,
                                renderers = renderers,
                                renderersToUpload = renderersToUpload,
                                instances = raytracing.instances,
                                batches = system.batches,
                                clusterToMeshIndices = clusterToMeshIndices,
                                sourceInstances = (ClusterInstance*)request.instances.GetUnsafeReadOnlyPtr(),
                            };
                            // One work item per read instance in chunks of 64, completed at once
                            // so the pools are consistent before the upload pass.
                            job.ScheduleParallel((int)request.instanceCount, 64, default).Complete();
                        }
                    }

                    // The readback array and the request's pool slot are freed whether or not the
                    // data was used.
                    if (request.instances.IsCreated)
                        request.instances.Dispose();
                    request.instances = default;
                    // Index uint.MaxValue marks the freed request as pointing at no batch.
                    request.batchHandle = new ClusterInstanceStreamerCPU.BatchHandle { index = uint.MaxValue };
                    GraphicsManagedPoolAllocator<GpuBatchRequestCallback>.Free(ref raytracing.gpuBatchRequests, in handle);
                }
                raytracing.doneReadbackRequestCount = 0;
            }

            using (ProfileMarker.UploadInstances.Auto())
            {
                uint uploadedCount = 0;
                // Maps the CPU side of the upload buffer. Entries are written at the renderer's
                // pool index, which is also the instance id given to the acceleration structure
                // later.
                var uploads = GraphicsUploadBuffer.Map<RaytracingInstance>(in raytracing.uploadBuffer);
                // Walks backwards because MoveRenderer frees each uploaded entry from this list
                // while the loop is still running.
                for (int i = (int)raytracing.renderersToUpload.usedCount - 1; i >= 0; --i)
                {
                    var poolHandle = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetUsedBatchAt(in raytracing.renderersToUpload, (uint)i);
                    var handle = *GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetAllocated(in raytracing.renderersToUpload, in poolHandle);
                    var renderer = GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in raytracing.renderers, in handle);
                    // A renderer whose mesh holds no place in the mesh buffers stays in the
                    // to-upload list and is retried on a later call.
                    if (!GetVertexIndexBufferOffsetForRenderer(in *renderer, in meshStreamer, out _, out uint indexOffset, out _, out uint vertexOffset))
                        continue;

                    // Index offset is the mesh's place in the index buffer plus the renderer's run
                    // inside the mesh: a mesh at 3000 with a run at 96 gives 3096.
                    uploads[handle.index] = new RaytracingInstance
                    {
                        materialIndex = renderer->desc.materialIndex,
                        shaderIndex = renderer->desc.shaderIndex,
                        vertexOffset = vertexOffset,
                        indexOffset = indexOffset + renderer->desc.indexOffset,
                    };
                    renderer->state = RaytracingRendererState.Resident;
                    // Uploaded renderers become candidates for the acceleration structure; the In
                    // cull below decides when they enter.
                    MoveRenderer(ref raytracing.renderersToUpload, ref raytracing.renderersToAddInAs, renderer, handle);
                    ++uploadedCount;
                }
                GraphicsUploadBuffer.Unmap<RaytracingInstance>(in raytracing.uploadBuffer);

                // The GPU copy is recorded only when something was written, but the buffer is
                // bound globally on every call.
                if (uploadedCount > 0)
                    GraphicsUploadBuffer.CopyToVideo(in raytracing.uploadBuffer, cmdBuffer);
                cmdBuffer.SetGlobalBuffer(Uniforms.RaytracingInstancesProperty, GraphicsUploadBuffer.GetVideoGraphicsBuffer(in raytracing.uploadBuffer));
            }

            using (ProfileMarker.RTAS_RemoveStreamedOutInstances.Auto())
            {
                // Applies removals queued by RemoveInstanceRenderers earlier in this call. Each
                // removal targets the structure matching the type the renderer had when it was
                // added.
                for (uint i = 0; i < raytracing.renderersToRemoveCount; ++i)
                {
                    var removed = raytracing.renderersToRemove[i];
                    var target = removed.type == RendererType.Decal ? decalRTAS : rtas;
                    target?.RemoveInstance(removed.tlasID);
                }
                raytracing.renderersToRemoveCount = 0;
            }

            // Pins the renderer pool and both counters so the parallel cull jobs can bump them
            // through pointers.
            fixed (GraphicsPoolAllocator<RaytracingRenderer>* renderers = &raytracing.renderers)
            fixed (uint* visibleRendererCount = &raytracing.visibleRendererCount)
            fixed (uint* tmpRendererCount = &raytracing.tmpRenderersCount)
            {
                using (ProfileMarker.CullInstancesIn.Auto())
                {
                    // Both counters restart at zero. The Out pass below shares them and fills
                    // tmpRenderers afresh.
                    raytracing.visibleRendererCount = 0;
                    raytracing.tmpRenderersCount = 0;
                    fixed (GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* pool = &raytracing.renderersToAddInAs)
                    {
                        new CullRendererJob
                        {
                            visibleRendererMaxCount = raytracing.visibleRendererMaxCount,
                            cameraPosition = cameraPosition,
                            distance = distanceIn,
                            supportedAxis = supportedAxis,
                            type = CullingType.In,
                            rendererPool = pool,
                            renderers = renderers,
                            visibleRenderers = raytracing.visibleRenderers,
                            visibleRendererCount = visibleRendererCount,
                            tmpRenderers = raytracing.tmpRenderers,
                            tmpRendererCount = tmpRendererCount,
                        }.ScheduleParallel((int)raytracing.renderersToAddInAs.usedCount, 64, default).Complete();
                    }
                    // The job's atomic counter can pass the array size. Only the first
                    // visibleRendererMaxCount entries were stored, so the count is clamped: with a
                    // maximum of 256 and 300 passing, 256 are added and the rest stay in the
                    // to-add list.
                    raytracing.visibleRendererCount = math.min(raytracing.visibleRendererCount, raytracing.visibleRendererMaxCount);
                }

                using (ProfileMarker.RTAS_AddInstances.Auto())
                {
                    for (uint i = 0; i < raytracing.visibleRendererCount; ++i)
                    {
                        var visible = raytracing.visibleRenderers[i];
                        var renderer = GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in raytracing.renderers, in visible.handle);
                        // Re-checked because the mesh may have lost its place in the buffers. Such
                        // renderers are skipped and stay in the to-add list.
                        if (!GetVertexIndexBufferOffsetForRenderer(in *renderer, in meshStreamer, out var indexBuffer, out uint indexOffset, out var vertexBuffer, out uint vertexOffset))
                            continue;

                        var material = component.shaders[renderer->desc.shaderIndex].material;
                        // A renderer whose material uses decalShader goes to decalRTAS and every
                        // other renderer to rtas. A null material or null decalShader means
                        // opaque.
                        var type = material != null && decalShader != null && material.shader == decalShader ? RendererType.Decal : RendererType.Opaque;
                        var target = type == RendererType.Decal ? decalRTAS : rtas;
                        // With no structure for the chosen type, the renderer stays in the to-add
                        // list.
                        if (target == null)
                            continue;

                        using (ProfileMarker.RTAS_AddInstance.Auto())
                        {
                            // Indices are the mesh's place plus the run offset, with only the
                            // run's count drawn; the vertex range spans the whole mesh.
                            var config = new RayTracingGeometryInstanceConfig(vertexBuffer, vertexAttributeDescriptors, indexBuffer, material)
                            {
                                vertexStart = vertexOffset,
                                vertexCount = (int)meshStreamer.meshAssetData[renderer->desc.meshIndex].vertexBufferCount,
                                indexStart = indexOffset + renderer->desc.indexOffset,
                                indexCount = (int)renderer->desc.indexCount,
                            };
                            // The pool index is the instance id, matching the slot the upload pass
                            // wrote. The returned handle is kept so the instance can be removed
                            // later.
                            renderer->tlasID = target.AddInstance(in config, (Matrix4x4)renderer->localToWorldMatrix, null, visible.handle.index);
                        }
                        // The stored type decides which structure any later removal targets.
                        renderer->type = type;
                        MoveRenderer(ref raytracing.renderersToAddInAs, ref raytracing.renderersResidentInAs, renderer, visible.handle);
                    }
                }

                // Out pass over the resident list with distanceOut. When distanceOut exceeds
                // distanceIn, a renderer between the two keeps its state, so one near the edge is
                // not added and removed on alternate calls.
                using (ProfileMarker.CullInstancesOut.Auto())
                {
                    fixed (GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* pool = &raytracing.renderersResidentInAs)
                    {
                        new CullRendererJob
                        {
                            visibleRendererMaxCount = raytracing.visibleRendererMaxCount,
                            cameraPosition = cameraPosition,
                            distance = distanceOut,
                            supportedAxis = supportedAxis,
                            type = CullingType.Out,
                            rendererPool = pool,
                            renderers = renderers,
                            visibleRenderers = raytracing.visibleRenderers,
                            visibleRendererCount = visibleRendererCount,
                            tmpRenderers = raytracing.tmpRenderers,
                            tmpRendererCount = tmpRendererCount,
                        }.ScheduleParallel((int)raytracing.renderersResidentInAs.usedCount, 64, default).Complete();
                    }
                }
            }

            using (ProfileMarker.RTAS_RemoveTooFarInstances.Auto())
            {
                // tmpRenderers holds resident-list entries that the Out pass found too far.
                for (uint i = 0; i < raytracing.tmpRenderersCount; ++i)
                {
                    var handle = *GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetAllocated(in raytracing.renderersResidentInAs, in raytracing.tmpRenderers[i]);
                    var renderer = GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in raytracing.renderers, in handle);
                    (renderer->type == RendererType.Decal ? decalRTAS : rtas)?.RemoveInstance(renderer->tlasID);
                    // The empty tlasID is what RemoveInstanceRenderers reads as not being in any
                    // structure.
                    renderer->tlasID = RaytracingRenderer.Empty.tlasID;
                    // Far renderers go back to the to-add list, so they enter again once back
                    // within distanceIn.
                    MoveRenderer(ref raytracing.renderersResidentInAs, ref raytracing.renderersToAddInAs, renderer, handle);
                }
                raytracing.tmpRenderersCount = 0;
            }

            var result = new int2();
            // Counts resident renderers by type for the result: 40 opaque and 5 decal give (40,
            // 5).
            for (uint i = 0; i < raytracing.renderersResidentInAs.usedCount; ++i)
            {
                var poolHandle = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetUsedBatchAt(in raytracing.renderersResidentInAs, i);
                var handle = *GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetAllocated(in raytracing.renderersResidentInAs, in poolHandle);
                if (GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in raytracing.renderers, in handle)->type == RendererType.Decal)
                    ++result.y;
                else
                    ++result.x;
            }
            return result;
        }

        /// <summary>
        /// Releases the renderers of one instance; those in an acceleration structure are removed
        /// from it by the next RTAS_RemoveStreamedOutInstances pass.
        /// </summary>
        private static unsafe void RemoveInstanceRenderers(ref ClusterInstancingRaytracing raytracing, ref RaytracingInstanceBatch instance)
        {
            // Follows the instance's chain through nextInInstance from sentinel until the invalid
            // handle.
            var handle = instance.sentinel;
            while (handle.index != GraphicsIndexAllocator.AllocationHandle.Invalid.index)
            {
                var renderer = GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in raytracing.renderers, in handle);
                var poolHandle = new GraphicsIndexAllocator.AllocationHandle { index = renderer->rendererIndex };
                // Which list holds the renderer follows from its state: waiting for upload,
                // uploaded but outside any structure (empty tlasID), or resident.
                if (renderer->state == RaytracingRendererState.WaitingForUpload)
                {
                    GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Free(ref raytracing.renderersToUpload, poolHandle);
                }
                else if (renderer->tlasID == RaytracingRenderer.Empty.tlasID)
                {
                    GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Free(ref raytracing.renderersToAddInAs, poolHandle);
                }
                else
                {
                    GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Free(ref raytracing.renderersResidentInAs, poolHandle);
                    // Type and tlasID are copied into the queue because the renderer itself is
                    // cleared below.
                    raytracing.renderersToRemove[raytracing.renderersToRemoveCount++] = new PendingRemovedRenderer { type = renderer->type, tlasID = renderer->tlasID, handle = handle };
                }

                // Read before the renderer is cleared and freed.
                var next = renderer->nextInInstance;
                *renderer = RaytracingRenderer.Empty;
                GraphicsPoolAllocator<RaytracingRenderer>.Free(ref raytracing.renderers, in handle);
                // Counts every released renderer; CullAS resets the count at its start.
                ++raytracing.removedCount;
                handle = next;
            }

            instance.sentinel = GraphicsIndexAllocator.AllocationHandle.Invalid;
            instance.rendererCount = 0;
        }

        /// <summary>
        /// Moves a renderer's handle from one list to another; rendererIndex follows its entry.
        /// </summary>
        private static unsafe void MoveRenderer(
            ref GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle> from,
            ref GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle> to,
            RaytracingRenderer* renderer, GraphicsIndexAllocator.AllocationHandle handle)
        {
            // Frees the entry at rendererIndex in from, stores the handle in a new entry of to,
            // and repoints rendererIndex there. Afterwards rendererIndex still names the
            // renderer's entry in its current list.
            GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Free(ref from, new GraphicsIndexAllocator.AllocationHandle { index = renderer->rendererIndex });
            var poolHandle = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Allocate(ref to, out var entry);
            *entry = handle;
            renderer->rendererIndex = poolHandle.index;
        }

        /// <summary>
        /// Builds the renderers of one instance of a batch at instances[batchBaseInstance +
        /// index] from the clusters of the chosen LOD of its group.
        /// </summary>
        private static unsafe void AddRaytracingInstance(uint batchBaseInstance, uint index, ClusterInstance* sourceInstances, uint sourceFirstInstanceIndex,
            in Input input, RaytracingInstanceBatch* instances, GraphicsPoolAllocator<RaytracingRenderer>* renderers,
            GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* renderersToUpload, uint* clusterToMeshIndices, uint lodGroupChosen)
        {
            var instance = sourceInstances[sourceFirstInstanceIndex + index];
            // Only the transform and the LOD group index of the packed instance are used.
            ClusterInstance.Unpack(ref instance, out float4x4 localToWorld, out _, out uint lodGroupIndex, out _, out _);

            ref var instanceBatch = ref instances[batchBaseInstance + index];
            // The slot is reset first, so any early return leaves an empty instance that is no
            // longer waiting.
            instanceBatch.sentinel = GraphicsIndexAllocator.AllocationHandle.Invalid;
            instanceBatch.rendererCount = 0;
            instanceBatch.waiting = 0;

            // An out-of-range group, a group with no LODs, or an out-of-range LOD leaves the
            // instance without renderers.
            if (lodGroupIndex >= input.lodGroupCount)
                return;
            var lodGroup = input.lodGroups[lodGroupIndex];
            if (lodGroup.lodCount == 0)
                return;
            // Clamped to the group's last LOD: with uint.MaxValue and 4 LODs starting at 20,
            // lodIndex is 20 + 3 = 23.
            uint lodIndex = lodGroup.firstLODIndex + math.min(lodGroupChosen, lodGroup.lodCount - 1);
            if (lodIndex >= input.lodCount)
                return;

            var lod = input.lods[lodIndex];
            // The largest axis scale sizes the radius: column lengths 1, 2 and 0.5 give 2, so a
            // group radius of 3 becomes 6.
            float scale = math.cmax(new float3(math.length(localToWorld.c0.xyz), math.length(localToWorld.c1.xyz), math.length(localToWorld.c2.xyz)));
            float radius = lodGroup.unityOsCenterRadius.w * scale;

            RaytracingRenderer* current = null;
            uint currentTransformIndex = uint.MaxValue;
            uint previousMeshIndex = uint.MaxValue;
            uint meshIndexOffset = 0;
            // Stops at the LOD's last cluster or at the end of the cluster array, whichever comes
            // first.
            for (uint c = lod.firstClusterIndex; c < lod.firstClusterIndex + lod.clusterCount && c < input.clusterCount; ++c)
            {
                var cluster = PackedCluster.Decode(in input.clusters[c]);
                uint meshIndex = clusterToMeshIndices[cluster.meshIndex];
                uint transformIndex = input.clusterLocalTransformIndices[c];
                // The running index offset restarts whenever the mesh changes, so it counts
                // indices of consecutive clusters of one mesh.
                if (meshIndex != previousMeshIndex)
                {
                    previousMeshIndex = meshIndex;
                    meshIndexOffset = 0;
                }

                uint indexCount = cluster.triangleCount * 3;
                // A cluster joins the current renderer only if mesh, material, shader and local
                // transform match and its indices follow straight on. For example, a renderer at
                // offset 0 with 36 indices takes a next cluster at 36 with 24 indices, giving 60.
                if (current != null && current->desc.meshIndex == meshIndex && current->desc.materialIndex == cluster.materialIndex
                    && current->desc.shaderIndex == cluster.shaderIndex && currentTransformIndex == transformIndex
                    && current->desc.indexOffset + current->desc.indexCount == meshIndexOffset)
                {
                    current->desc.indexCount += indexCount;
                }
                else
                {
                    // Atomic allocation because instances are processed in parallel. A full pool
                    // ends the instance with the renderers made so far.
                    var handle = GraphicsPoolAllocator<RaytracingRenderer>.Allocate_Atomic(ref *renderers, out current);
                    if (handle.index == GraphicsIndexAllocator.AllocationHandle.Invalid.index)
                        return;

                    // An out-of-range transform index falls back to the identity.
                    float4x4 clusterToLocal = transformIndex < input.clusterLocalTransformCount
                        ? PackedTransform.GetMatrix(in input.clusterLocalTransforms[transformIndex], out _)
                        : float4x4.identity;

                    *current = RaytracingRenderer.Empty;
                    current->state = RaytracingRendererState.WaitingForUpload;
                    current->type = RendererType.Opaque;
                    // The cluster's local transform is applied first, then the instance transform.
                    current->localToWorldMatrix = math.mul(localToWorld, clusterToLocal);
                    current->radius = radius;
                    current->desc = new RaytracingRendererDescription
                    {
                        lodIndex = lodIndex,
                        meshIndex = meshIndex,
                        materialIndex = cluster.materialIndex,
                        shaderIndex = cluster.shaderIndex,
                        indexOffset = meshIndexOffset,
                        indexCount = indexCount,
                    };
                    // New renderers are pushed onto the head of the instance's chain.
                    current->nextInInstance = instanceBatch.sentinel;
                    instanceBatch.sentinel = handle;
                    ++instanceBatch.rendererCount;
                    currentTransformIndex = transformIndex;

                    // Every new renderer enters the to-upload list, and rendererIndex records its
                    // entry there.
                    var uploadHandle = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.Allocate_Atomic(ref *renderersToUpload, out var upload);
                    *upload = handle;
                    current->rendererIndex = uploadHandle.index;
                }

                // Advances for every cluster, merged or not, so the offset tracks the cluster's
                // position inside the current mesh.
                meshIndexOffset += indexCount;
            }
        }

        /// <summary>
        /// Where the renderer's mesh sits in the mesh buffers; false while its mesh holds no place
        /// there.
        /// </summary>
        private static unsafe bool GetVertexIndexBufferOffsetForRenderer(in RaytracingRenderer renderer,
            GraphicsOffsetAllocator.AllocationHandle* indexBufferAllocations, GraphicsOffsetAllocator.AllocationHandle* vertexBufferAllocations,
            IndexVertexOffset* preloadedIndexVertexOffsets, ClusterMeshStreamer.PreloadingMode preloadingMode, out uint indexOffset, out uint vertexOffset)
        {
            uint meshIndex = renderer.desc.meshIndex;
            // With every mesh preloaded, offsets come from the preloaded table and the call
            // returns true.
            if (preloadingMode == ClusterMeshStreamer.PreloadingMode.All && preloadedIndexVertexOffsets != null)
            {
                indexOffset = preloadedIndexVertexOffsets[meshIndex].indexOffset;
                vertexOffset = preloadedIndexVertexOffsets[meshIndex].vertexOffset;
                return true;
            }

            var indexAllocation = indexBufferAllocations[meshIndex];
            var vertexAllocation = vertexBufferAllocations[meshIndex];
            // If either allocation is invalid, the mesh holds no place; both offsets are set to 0
            // and false is returned.
            if (indexAllocation.metaData == GraphicsOffsetAllocator.AllocationHandle.Invalid.metaData
                || vertexAllocation.metaData == GraphicsOffsetAllocator.AllocationHandle.Invalid.metaData)
            {
                indexOffset = 0;
                vertexOffset = 0;
                return false;
            }

            indexOffset = indexAllocation.offset;
            vertexOffset = vertexAllocation.offset;
            return true;
        }

        /// <summary>
        /// In: a renderer closer than distance is listed in visibleRenderers (up to
        /// visibleRendererMaxCount). Out: one further than distance is listed (by its entry in
        /// the pool) in tmpRenderers. The distance runs from the camera to the renderer's bounds
        /// along supportedAxis.
        /// </summary>
        private static unsafe void CullRenderer(GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>* rendererPool, uint index,
            VisibleRenderer* visibleRenderers, uint* visibleRendererCount, uint visibleRendererMaxCount,
            float3 cameraPosition, float distance, float3 supportedAxis, GraphicsPoolAllocator<RaytracingRenderer>* renderers,
            GraphicsIndexAllocator.AllocationHandle* tmpRenderers, uint* tmpRendererCount, CullingType type)
        {
            var poolHandle = GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetUsedBatchAt(in *rendererPool, index);
            var handle = *GraphicsPoolWithIndirectionAllocator<GraphicsIndexAllocator.AllocationHandle>.GetAllocated(in *rendererPool, in poolHandle);
            var renderer = GraphicsPoolAllocator<RaytracingRenderer>.GetAllocated(in *renderers, in handle);

            // Distance is the camera offset weighted per axis by supportedAxis, minus the radius.
            // With (1,0,1), height is ignored: offset (30,50,40) gives 50, and radius 5 leaves 45.
            float rendererDistance = math.length((renderer->localToWorldMatrix.c3.xyz - cameraPosition) * supportedAxis) - renderer->radius;
            if (type == CullingType.In)
            {
                if (rendererDistance < distance)
                {
                    // Interlocked gives each parallel item its own slot. Items past the maximum
                    // are counted but not stored, and CullAS clamps the count afterwards.
                    uint slot = (uint)Interlocked.Increment(ref UnsafeUtility.AsRef<int>(visibleRendererCount)) - 1;
                    if (slot < visibleRendererMaxCount)
                        visibleRenderers[slot] = new VisibleRenderer { handle = handle, poolHandle = poolHandle };
                }
            }
            else if (rendererDistance > distance)
            {
                // Out stores the pool entry rather than the renderer handle; CullAS resolves it
                // through the resident list.
                uint slot = (uint)Interlocked.Increment(ref UnsafeUtility.AsRef<int>(tmpRendererCount)) - 1;
                tmpRenderers[slot] = poolHandle;
            }
        }
    }
}
