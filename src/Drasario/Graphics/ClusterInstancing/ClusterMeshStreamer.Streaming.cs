/*
 * Decides which cluster meshes are held in the shared mesh buffers, LOD by LOD. Create builds
 * per-LOD and per-mesh state plus GPU tables. LoadLOD reserves allocator space and launches one
 * request per new mesh, then polls until every mesh reports Loaded. ApplyLODState records a LOD as
 * loaded or dropped, sets its bit in the group mask and queues that mask for upload.
 * ReleaseUnusedMeshes orders LODs by visibility and unloads them until enough space is free.
 * Meshes are reference-counted across the LODs that share them, so a mesh is freed only when its
 * last LOD lets it go.
 */
using System;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial struct ClusterMeshStreamer
    {
        /// <summary>
        /// Builds the streaming state of every LOD and mesh. Nothing is loaded here: preloaded
        /// LODs (lodParameters != 0) are loaded by the first OnStreamingBegin calls, the others on
        /// feedback. meshStates is pinned, since the loader writes LoadState.Loaded through the
        /// pointer each request carries.
        /// </summary>
        public static unsafe ClusterMeshStreamer Create(
            ClusterMeshAssetData* meshAssetData, uint meshCount, uint vertexStride,
            ClusterLODMeshes* lods, uint lodCount, uint* lodMeshIDs,
            ClusterLODGroupDescription* lodGroups, uint lodGroupCount,
            in Settings settings)
        {
            // The Math.Max(1u, ...) sizes give an empty asset non-empty containers and GPU
            // buffers.
            var streamer = new ClusterMeshStreamer
            {
                isPreloaded = false,
                preloadingMode = settings.preloadingMode,
                minVisibilityValidityFrameCount = settings.minVisibilityValidityFrameCount,
                requests = ResourceRequestContainer<ClusterMeshRequest>.Create(Math.Max(1u, meshCount)),
                feedback = ClusterMeshStreamerFeedback.Create(settings.feedback),
                allocator = ClusterMeshStreamerAllocator.Create(meshCount, vertexStride, in settings.buffer, meshAssetData),
                meshStates = GC.AllocateArray<MeshState>((int)meshCount, pinned: true),
                lodStates = new LODState[lodCount],
                lods = lods,
                lodMeshIDs = lodMeshIDs,
                meshAssetData = meshAssetData,
                meshCount = meshCount,
                vertexStride = vertexStride,
                lodVisibilityStates = new LODVisibilityState[lodCount],
                lodVisibilityStatesScratch = new LODVisibilityState[lodCount],
                lodParameters = new uint[lodCount],
                shader = ClusterMeshStreamerShader.Create(settings.shader),
                lodsIndices = BuildLODsIndices(lodCount, lodGroups, lodGroupCount),
                lodGroupStates = new uint[lodGroupCount],
                lodGroupUploadStatesCount = 0,
                lodGroupUploadStates = new LODGroupUploadState[Math.Max(1u, lodGroupCount)],
                visibleLODsCount = 0,
                loadedLODsCount = 0,
                loadedMeshesCount = 0,
            };

            for (uint lodIndex = 0; lodIndex < lodCount; ++lodIndex)
            {
                // visibilityIndex starts equal to lodIndex because lodVisibilityStates starts in
                // LOD order; frameIndex uint.MaxValue marks a LOD never seen.
                streamer.lodStates[lodIndex] = new LODState { loadState = LoadState.NotLoaded, visibilityIndex = lodIndex };
                streamer.lodVisibilityStates[lodIndex] = new LODVisibilityState { lodIndex = lodIndex, frameIndex = uint.MaxValue };

                var lodIndices = streamer.lodsIndices[lodIndex];
                // LowLODs preloads only the last LOD of each group: in a group of 3 LODs, only the
                // LOD with lodIndex 2 passes 2 + 1 == 3.
                bool preload = settings.preloadingMode == PreloadingMode.All
                    || (settings.preloadingMode == PreloadingMode.LowLODs && lodIndices.lodIndex + 1 == lodIndices.lodsCount);
                streamer.lodParameters[lodIndex] = preload ? 1u : 0u;
            }

            // The cluster mesh slots of every LOD point at their mesh through this table.
            uint lodMeshCount = 0;
            // The table is as long as the largest meshOffset + meshCount: LODs at offset 0 with 4
            // meshes and offset 4 with 2 meshes give 6 entries.
            for (uint lodIndex = 0; lodIndex < lodCount; ++lodIndex)
                lodMeshCount = Math.Max(lodMeshCount, lods[lodIndex].meshOffset + lods[lodIndex].meshCount);
            streamer.clusterToMeshIndices = new uint[Math.Max(1u, lodMeshCount)];
            // Copies that many entries from lodMeshIDs, which must hold at least lodMeshCount of
            // them.
            for (uint i = 0; i < lodMeshCount; ++i)
                streamer.clusterToMeshIndices[i] = lodMeshIDs[i];
            streamer.clusterToMeshIndexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, streamer.clusterToMeshIndices.Length, sizeof(uint));
            streamer.clusterToMeshIndexBuffer.name = "ClusterMeshStreamer.ClusterToMeshIndices";
            streamer.clusterToMeshIndexBuffer.SetData(streamer.clusterToMeshIndices);

            // One loaded-LOD bitmask per group, all zero at start.
            streamer.lodGroupStatesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Math.Max(1, (int)lodGroupCount), sizeof(uint));
            streamer.lodGroupStatesBuffer.name = "ClusterMeshStreamer.LODGroupStates";
            streamer.lodGroupStatesBuffer.SetData(streamer.lodGroupStates);
            // No data is set here; the buffer has one slot per entry of the pending upload array.
            streamer.lodGroupUploadStatesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, streamer.lodGroupUploadStates.Length, UnsafeUtility.SizeOf<LODGroupUploadState>());
            streamer.lodGroupUploadStatesBuffer.name = "ClusterMeshStreamer.LODGroupUploadStates";

            return streamer;
        }

        /// <summary>
        /// Asks for the meshes of a LOD: the first call reserves their place in the mesh buffers
        /// and launches one load request per mesh not held yet; later calls report Loaded once
        /// every mesh has arrived. A LOD that does not fit reports BufferFull with the counts it
        /// needs, and nothing of it is kept.
        /// </summary>
        private static unsafe LoadResult LoadLOD(ref ClusterMeshStreamer streamer, uint lodIndex, CommandBuffer cmdBuffer)
        {
            // Loaded is the default, so an already loaded LOD returns at once.
            var result = new LoadResult { status = QueryStatus.Loaded };
            ref var lodState = ref streamer.lodStates[lodIndex];
            if (lodState.loadState == LoadState.Loaded)
                return result;

            var lod = streamer.lods[lodIndex];
            if (lodState.loadState == LoadState.NotLoaded)
            {
                // Only meshes no other LOD references count as new, so a 3-mesh LOD sharing one
                // loaded mesh needs 2 requests, and requiredCount sums just those two.
                uint newMeshCount = 0;
                for (uint i = 0; i < lod.meshCount; ++i)
                {
                    uint meshIndex = streamer.lodMeshIDs[lod.meshOffset + i];
                    if (streamer.meshStates[meshIndex].referencesCount == 0)
                    {
                        ++newMeshCount;
                        result.requiredCount.indexCount += streamer.meshAssetData[meshIndex].indexBufferCount;
                        result.requiredCount.vertexCount += streamer.meshAssetData[meshIndex].vertexBufferCount;
                    }
                }

                // Request capacity is checked before anything is allocated, so TooMuchRequest
                // leaves the LOD NotLoaded with nothing taken, ready to retry.
                if (!ResourceRequestContainer<ClusterMeshRequest>.HasEnoughSpace(in streamer.requests, newMeshCount))
                {
                    result.status = QueryStatus.TooMuchRequest;
                    return result;
                }

                for (uint i = 0; i < lod.meshCount; ++i)
                {
                    uint meshIndex = streamer.lodMeshIDs[lod.meshOffset + i];
                    // A mesh listed twice in one LOD is already Loading after its first
                    // allocation, so it is allocated only once.
                    if (streamer.meshStates[meshIndex].referencesCount != 0 || streamer.meshStates[meshIndex].loadState != (uint)LoadState.NotLoaded)
                        continue;

                    var meshData = streamer.meshAssetData[meshIndex];
                    var count = new IndexVertexCount { indexCount = meshData.indexBufferCount, vertexCount = meshData.vertexBufferCount };
                    if (!ClusterMeshStreamerAllocator.Allocate(ref streamer.allocator, meshIndex, count, in streamer.shader, cmdBuffer))
                    {
                        // Gives back what this LOD took so far.
                        for (uint j = 0; j < i; ++j)
                        {
                            // Only meshes this LOD moved to Loading without any reference are
                            // given back; meshes held by other LODs stay untouched.
                            uint takenMeshIndex = streamer.lodMeshIDs[lod.meshOffset + j];
                            if (streamer.meshStates[takenMeshIndex].referencesCount == 0 && streamer.meshStates[takenMeshIndex].loadState == (uint)LoadState.Loading)
                            {
                                ClusterMeshStreamerAllocator.Free(ref streamer.allocator, takenMeshIndex);
                                streamer.meshStates[takenMeshIndex].loadState = (uint)LoadState.NotLoaded;
                            }
                        }

                        // requiredCount was filled by the first pass, so the caller learns how
                        // much space to free.
                        result.status = QueryStatus.BufferFull;
                        return result;
                    }

                    // Loading here means "allocated by this call", which both the rollback and the
                    // duplicate check rely on.
                    streamer.meshStates[meshIndex].loadState = (uint)LoadState.Loading;
                }

                for (uint i = 0; i < lod.meshCount; ++i)
                {
                    uint meshIndex = streamer.lodMeshIDs[lod.meshOffset + i];
                    ref var meshState = ref streamer.meshStates[meshIndex];
                    // Every mesh of the LOD gains a reference, but only the first reference
                    // launches a request; meshes other LODs hold just have their count raised.
                    if (meshState.referencesCount++ == 0)
                    {
                        ++streamer.loadedMeshesCount;
                        var meshData = streamer.meshAssetData[meshIndex];
                        // completed points into the pinned meshStates entry, which is where the
                        // loader writes the result.
                        var request = new ClusterMeshRequest
                        {
                            desc = new ClusterMeshDescription
                            {
                                handle = new ClusterMeshHandle { index = meshIndex },
                                vertexBufferAsset = meshData.vertexBufferAsset,
                                indexBufferAsset = meshData.indexBufferAsset,
                            },
                            completed = (uint*)UnsafeUtility.AddressOf(ref meshState.loadState),
                        };
                        // The space check above covered these newMeshCount launches.
                        ResourceRequestContainer<ClusterMeshRequest>.TryLaunchRequest(ref streamer.requests, in request);
                    }
                }

                // Later calls skip the reservation and only poll the meshes.
                lodState.loadState = LoadState.Loading;
            }

            // Any mesh still short of Loaded keeps the whole LOD at Loading.
            for (uint i = 0; i < lod.meshCount; ++i)
            {
                if (streamer.meshStates[streamer.lodMeshIDs[lod.meshOffset + i]].loadState != (uint)LoadState.Loaded)
                {
                    result.status = QueryStatus.Loading;
                    return result;
                }
            }

            ApplyLODState(ref streamer, cmdBuffer, lodIndex, true);
            return result;
        }

        /// <summary>
        /// Marks a LOD loaded, or drops it (its meshes used by no other LOD give their place in
        /// the mesh buffers back); the LOD's bit in its group state goes to the GPU with the next
        /// ApplyGPULODStates. Returns the index and vertex counts set free.
        /// </summary>
        private static unsafe IndexVertexCount ApplyLODState(ref ClusterMeshStreamer streamer, CommandBuffer cmdBuffer, uint lodIndex, bool loaded)
        {
            var released = new IndexVertexCount();
            ref var lodState = ref streamer.lodStates[lodIndex];

            if (loaded)
            {
                // The counter moves only on a real transition, so repeated calls count the LOD
                // once.
                if (lodState.loadState != LoadState.Loaded)
                    ++streamer.loadedLODsCount;
                lodState.loadState = LoadState.Loaded;
            }
            else
            {
                // A NotLoaded LOD holds no references, so there is nothing to drop.
                if (lodState.loadState == LoadState.NotLoaded)
                    return released;

                var lod = streamer.lods[lodIndex];
                // A LOD that is still Loading also gives up its references, since LoadLOD took
                // them when the LOD became Loading.
                for (uint i = 0; i < lod.meshCount; ++i)
                {
                    uint meshIndex = streamer.lodMeshIDs[lod.meshOffset + i];
                    ref var meshState = ref streamer.meshStates[meshIndex];
                    // The last reference frees the allocation and adds the mesh's counts to what
                    // is returned.
                    if (--meshState.referencesCount == 0)
                    {
                        ClusterMeshStreamerAllocator.Free(ref streamer.allocator, meshIndex);
                        meshState.loadState = (uint)LoadState.NotLoaded;
                        --streamer.loadedMeshesCount;
                        released.indexCount += streamer.meshAssetData[meshIndex].indexBufferCount;
                        released.vertexCount += streamer.meshAssetData[meshIndex].vertexBufferCount;
                    }
                }

                // Only a Loaded LOD was counted, so a Loading one leaves loadedLODsCount
                // unchanged.
                if (lodState.loadState == LoadState.Loaded)
                    --streamer.loadedLODsCount;
                lodState.loadState = LoadState.NotLoaded;
            }

            var lodsIndex = streamer.lodsIndices[lodIndex];
            // A LOD's bit is its position in the group: LOD 2 of its group is bit 0b100.
            uint lodBit = 1u << (int)lodsIndex.lodIndex;
            ref uint groupState = ref streamer.lodGroupStates[lodsIndex.lodGroupIndex];
            groupState = loaded ? (groupState | lodBit) : (groupState & ~lodBit);

            // When the pending array is full, the queued states are sent through ApplyGPULODStates
            // before another one is added.
            if (streamer.lodGroupUploadStatesCount >= streamer.lodGroupUploadStates.Length)
                ApplyGPULODStates(ref streamer, cmdBuffer);
            // Each entry copies the group mask as it stands after this change.
            streamer.lodGroupUploadStates[streamer.lodGroupUploadStatesCount++] = new LODGroupUploadState
            {
                index = lodsIndex.lodGroupIndex,
                state = PackUShort(groupState),
            };

            return released;
        }

        /// <summary>
        /// Drops loaded LODs, the longest unseen first (coarser LODs of a group last), until the
        /// required counts are set free. Preloaded LODs and LODs seen within the last
        /// minVisibilityValidityFrameCount frames are kept.
        /// </summary>
        private static unsafe void ReleaseUnusedMeshes(ref ClusterMeshStreamer streamer, ref IndexVertexCount requiredCount, CommandBuffer cmdBuffer)
        {
            int stateCount = streamer.lodVisibilityStates.Length;
            // A fresh weights array is allocated on every call, one weight per visibility state.
            var weights = new uint[stateCount];
            fixed (LODVisibilityState* states = streamer.lodVisibilityStates)
            {
                for (int i = 0; i < stateCount; ++i)
                    weights[i] = GetSortedWeight(states + i, ref streamer);
            }

            // Array.Sort orders the scratch copy by ascending weight and Reverse puts the largest
            // weight first; the swap then makes the sorted array current and the old one the
            // scratch.
            Array.Copy(streamer.lodVisibilityStates, streamer.lodVisibilityStatesScratch, stateCount);
            Array.Sort(weights, streamer.lodVisibilityStatesScratch);
            Array.Reverse(streamer.lodVisibilityStatesScratch);
            (streamer.lodVisibilityStates, streamer.lodVisibilityStatesScratch) = (streamer.lodVisibilityStatesScratch, streamer.lodVisibilityStates);

            // Each state is registered with its new position after the sort.
            fixed (LODVisibilityState* states = streamer.lodVisibilityStates)
            {
                for (uint i = 0; i < stateCount; ++i)
                    RegisterSortedIndirection(states + i, ref streamer, i);
            }

            // The caller's counts stay whole: the allocator update compares them with the free
            // space to tell a full buffer from a fragmented one.
            var toRelease = requiredCount;
            // Frame ages use unsigned subtraction: at frame 100, a LOD seen at frame 95 with a
            // minimum of 10 frames is 5 old and is kept.
            uint currentFrame = (uint)DrasarioRenderPipeline.RenderedFrameIndex;
            // Stops as soon as both index and vertex needs reach zero.
            for (int i = 0; i < stateCount && (toRelease.indexCount > 0 || toRelease.vertexCount > 0); ++i)
            {
                var state = streamer.lodVisibilityStates[i];
                // LODs still Loading or not loaded have nothing to give back, and preloaded LODs
                // stay resident.
                if (streamer.lodStates[state.lodIndex].loadState != LoadState.Loaded || ShouldPreloadLOD(in streamer, state.lodIndex))
                    continue;

                // uint.MaxValue means never seen, so such LODs are not protected by the frame
                // window.
                if (state.frameIndex != uint.MaxValue && currentFrame - state.frameIndex < streamer.minVisibilityValidityFrameCount)
                    continue;

                var released = UnloadLOD(ref streamer, cmdBuffer, state.lodIndex);
                // The clamp keeps the unsigned counts from wrapping: needing 100 indices and
                // freeing 150 leaves 0.
                toRelease.indexCount -= Math.Min(toRelease.indexCount, released.indexCount);
                toRelease.vertexCount -= Math.Min(toRelease.vertexCount, released.vertexCount);
            }
        }
    }
}
