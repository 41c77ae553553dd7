/*
 * Streams clustered mesh LODs into shared GPU buffers, using per-frame GPU feedback that lists
 * which LODs were visible. OnStreamingBegin first retries Preload until every LOD with a nonzero
 * lodParameters entry is Loaded. After that, unless PreloadingMode.All is set, it maps the
 * feedback and stamps each visible LOD and the later LODs of its group with the current frame. It
 * loads those LODs, frees space when the allocator reports BufferFull, and flushes pending LOD
 * group states to the GPU. OnStreamingEnd deduplicates the feedback on the GPU. Each entry in
 * lodStates and its entry in lodVisibilityStates point at each other through visibilityIndex and
 * lodIndex.
 */
using System.Runtime.InteropServices;
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public partial struct ClusterMeshStreamer
    {
        /// <summary>
        /// Negative values are failures. OnStreamingBegin reacts only to BufferFull, adding
        /// requiredCount to the shortfall it later hands to ReleaseUnusedMeshes and the allocator.
        /// In Preload, any status other than Loaded, including Loading, leaves preloading
        /// unfinished.
        /// </summary>
        public enum QueryStatus
        {
            BufferFull = -2,
            TooMuchRequest = -1,
            Loaded,
            Loading,
        }

        /// <summary>
        /// With All, once preloading finishes, OnStreamingBegin only flushes LOD group states and
        /// OnStreamingEnd returns at once, so the feedback is never read. Which LODs get preloaded
        /// is decided by nonzero lodParameters entries, not by this value.
        /// </summary>
        public enum PreloadingMode
        {
            None,
            LowLODs,
            All,
        }

        public enum LoadState : uint
        {
            NotLoaded,
            Loaded,
            Loading,
        };

        public struct Settings
        {
            public PreloadingMode preloadingMode;
            public uint minVisibilityValidityFrameCount;
            public uint maxOffsetUploadRequestsCount;
            public ClusterMeshStreamerAllocator.Settings buffer;
            public ClusterMeshStreamerFeedback.Settings feedback;
            public ComputeShader shader;
        }
        public struct LoadResult
        {
            public QueryStatus status;
            public IndexVertexCount requiredCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MeshState
        {
            public uint loadState;
            public int referencesCount;
        };

        [StructLayout(LayoutKind.Sequential)]
        public struct LODState
        {
            public LoadState loadState;
            /// <summary>
            /// Position of this LOD's entry in lodVisibilityStates, kept current by
            /// RegisterSortedIndirection.
            /// </summary>
            public uint visibilityIndex;
        };


        /// <summary>
        /// Filled by BuildLODsIndices: for one global LOD, the group it belongs to, its position
        /// within that group and the group's LOD count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LODIndex
        {
            public uint lodGroupIndex;
            public uint lodIndex;
            public uint lodsCount;
        }

        /// <summary>
        /// lodIndex is a global LOD index, used to index both lodsIndices and lodStates. frameIndex
        /// is the last rendered frame in which the LOD was reached from feedback, or uint.MaxValue
        /// after UnloadLOD.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LODVisibilityState
        {
            public uint lodIndex;
            public uint frameIndex;
        };

        /// <summary>
        /// Entries are copied as-is into lodGroupUploadStatesBuffer by SetBufferData, so this
        /// sequential layout must match the element layout the compute shader reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LODGroupUploadState
        {
            public uint index;
            public uint state;
        }

        /// <summary>
        /// Becomes true once Preload reports every preload LOD as loaded; until then
        /// OnStreamingBegin does nothing past Preload.
        /// </summary>
        public bool isPreloaded;
        public PreloadingMode preloadingMode;
        public uint minVisibilityValidityFrameCount;

        public ResourceRequestContainer<ClusterMeshRequest> requests;
        public ClusterMeshStreamerFeedback feedback;
        public ClusterMeshStreamerAllocator allocator;

        public MeshState[] meshStates;
        public LODState[] lodStates;

        [NativeDisableUnsafePtrRestriction]
        public unsafe ClusterLODMeshes* lods;
        [NativeDisableUnsafePtrRestriction]
        public unsafe uint* lodMeshIDs;
        [NativeDisableUnsafePtrRestriction]
        public unsafe ClusterMeshAssetData* meshAssetData;
        public uint meshCount;
        public uint vertexStride;

        public GraphicsBuffer clusterToMeshIndexBuffer;

        public LODVisibilityState[] lodVisibilityStates;
        public LODVisibilityState[] lodVisibilityStatesScratch;
        /// <summary>
        /// Indexed by global LOD index, and a nonzero entry marks that LOD for preloading. Its
        /// length is the LOD count used to reject out-of-range feedback indices.
        /// </summary>
        public uint[] lodParameters;

        public ClusterMeshStreamerShader shader;

        public LODIndex[] lodsIndices;
        public uint[] lodGroupStates;
        public GraphicsBuffer lodGroupStatesBuffer;
        /// <summary>
        /// Number of pending entries at the front of lodGroupUploadStates; ApplyGPULODStates
        /// uploads exactly that many and resets it to zero.
        /// </summary>
        public uint lodGroupUploadStatesCount;
        public LODGroupUploadState[] lodGroupUploadStates;
        public GraphicsBuffer lodGroupUploadStatesBuffer;

        /// <summary>
        /// Entry count of the feedback mapped by the last OnStreamingBegin that read feedback.
        /// </summary>
        public uint visibleLODsCount;

        public int loadedLODsCount;
        public int loadedMeshesCount;
        public uint[] clusterToMeshIndices;

        // DEBUG
        public static ulong GetTotalMemorySize(in ClusterMeshStreamer streamer)
        {
            // Sums only the three GPU buffers owned here plus the feedback and allocator totals.
            // Managed arrays such as lodStates, and the data behind the unsafe pointers, are not
            // counted.
            return GraphicsHelper.GetGraphicsBufferSize(in streamer.clusterToMeshIndexBuffer)
                   + GraphicsHelper.GetGraphicsBufferSize(in streamer.lodGroupStatesBuffer)
                   + GraphicsHelper.GetGraphicsBufferSize(in streamer.lodGroupUploadStatesBuffer)
                   + ClusterMeshStreamerFeedback.GetTotalMemorySize(in streamer.feedback)
                   + ClusterMeshStreamerAllocator.GetTotalMemorySize(in streamer.allocator);
        }

        /// <summary>
        /// Releases the shader, GPU buffers, feedback, allocator and request container and drops
        /// the managed arrays. The unsafe pointers lods, lodMeshIDs and meshAssetData are left
        /// untouched.
        /// </summary>
        public static void Dispose(ref ClusterMeshStreamer streamer)
        {
            ClusterMeshStreamerShader.Dispose(ref streamer.shader);

            streamer.lodParameters = null;
            streamer.lodVisibilityStates = null;
            streamer.lodVisibilityStatesScratch = null;

            GraphicsHelper.ReleaseGraphicsBuffer(ref streamer.clusterToMeshIndexBuffer);
            streamer.meshStates = null;

            GraphicsHelper.ReleaseGraphicsBuffer(ref streamer.lodGroupUploadStatesBuffer);
            streamer.lodGroupUploadStates = null;

            GraphicsHelper.ReleaseGraphicsBuffer(ref streamer.lodGroupStatesBuffer);
            streamer.lodGroupStates = null;

            streamer.lodStates = null;

            ClusterMeshStreamerFeedback.Dispose(ref streamer.feedback);
            ClusterMeshStreamerAllocator.Dispose(ref streamer.allocator);

            ResourceRequestContainer<ClusterMeshRequest>.Dispose(ref streamer.requests);
        }

        private static bool ShouldPreloadLOD(in ClusterMeshStreamer streamer, uint lodIndex)
            => streamer.lodParameters[lodIndex] != 0;

        private static bool Preload(ref ClusterMeshStreamer streamer, in ScriptableRenderContext context, CommandBuffer cmdBuffer)
        {
            bool fullyLoaded = true;
            var lodParametersCount = (uint)streamer.lodParameters.Length;
            for (uint lodIndex = 0; lodIndex < lodParametersCount; ++lodIndex)
            {
                // Preload LODs that are already Loaded are skipped, so a retry on a later frame
                // only requests the ones still missing.
                if (ShouldPreloadLOD(in streamer, lodIndex) && streamer.lodStates[lodIndex].loadState != LoadState.Loaded)
                {
                    var loadResult = LoadLOD(ref streamer, lodIndex, cmdBuffer);
                    if (loadResult.status == QueryStatus.BufferFull)
                    {
                        IDrasarioLogger.LogError<GraphicsLogTag>(nameof(ClusterMeshStreamer), "Too much meshes to preload");
                    }

                    if (loadResult.status != QueryStatus.Loaded)
                        fullyLoaded = false;
                }
            }

            // Runs even when some loads failed or are still Loading. A false result makes
            // OnStreamingBegin return, and Preload runs again on its next call.
            ClusterMeshStreamerAllocator.UploadMeshes(ref streamer.allocator, in context, in streamer.shader, cmdBuffer);

            return fullyLoaded;
        }

        public static unsafe void OnStreamingBegin(ref ClusterMeshStreamer streamer, in ScriptableRenderContext context, CommandBuffer cmdBuffer)
        {

            if (!streamer.isPreloaded)
            {
                if (!Preload(ref streamer, in context, cmdBuffer))
                    return;

                streamer.isPreloaded = true;
                if(streamer.preloadingMode != PreloadingMode.None)
                    IDrasarioLogger.Log<GraphicsLogTag>(nameof(ClusterMeshStreamer), "Preloading complete");
            }

            if (streamer.preloadingMode == PreloadingMode.All)
            {
                ApplyGPULODStates(ref streamer, cmdBuffer); //Make sure that visibility is updated using lod states.
                return;
            }

            // lodFeedback points at count global LOD indices and is read only between this Map and
            // the Unmap after the loop.
            ClusterMeshStreamerFeedback.Map(ref streamer.feedback, out uint* lodFeedback, out var count);
            streamer.visibleLODsCount = count;

            IndexVertexCount lastRequiredByLoadMeshes;

            lastRequiredByLoadMeshes.indexCount = 0;
            lastRequiredByLoadMeshes.vertexCount = 0;

            for (uint i = 0; i < count; ++i)
            {
                var lodIndex = lodFeedback[i];
                if (lodIndex >= streamer.lodParameters.Length || ShouldPreloadLOD(in streamer, lodIndex))
                {
                    continue; //Invalid or preloaded LOD, so no need to load.
                }

                var lodsIndices = streamer.lodsIndices[lodIndex];
                var lodsCount = lodsIndices.lodsCount;
                // Counts the LODs from this one to the end of its group. Example: in a 4-LOD group
                // whose first LOD is global 10, feedback index 11 (local 1) gives currentLOD 3, so
                // the loop below visits global 13, 12 and 11 in that order.
                var currentLOD = (int)(lodsCount - lodsIndices.lodIndex);

                //Catch up from the lowest detailed one
                for (int rLodIndex = currentLOD - 1; rLodIndex >= 0; --rLodIndex)
                {
                    var catchUpLODIndex = lodIndex + (uint)rLodIndex;
                    if (ShouldPreloadLOD(in streamer, catchUpLODIndex))
                        continue;

                    ref var visibilityState = ref streamer.lodVisibilityStates[streamer.lodStates[catchUpLODIndex].visibilityIndex];
                    // Stamped before the load check, so LODs that are already loaded but still in
                    // view also get the current frame.
                    visibilityState.frameIndex = (uint)DrasarioRenderPipeline.RenderedFrameIndex;

                    if (streamer.lodStates[catchUpLODIndex].loadState != LoadState.Loaded)
                    {
                        var loadResult = LoadLOD(ref streamer, catchUpLODIndex, cmdBuffer);

                        if (loadResult.status == QueryStatus.BufferFull)
                        {
                            // Every BufferFull result is summed into one shortfall for the whole
                            // frame rather than handled per LOD.
                            lastRequiredByLoadMeshes.indexCount += loadResult.requiredCount.indexCount;
                            lastRequiredByLoadMeshes.vertexCount += loadResult.requiredCount.vertexCount;
                        }
                    }
                }
            }

            ClusterMeshStreamerFeedback.Unmap(ref streamer.feedback, cmdBuffer);

            // Meshes are released only when some load hit BufferFull; the same totals are passed
            // to the allocator Update below.
            if (lastRequiredByLoadMeshes.indexCount > 0 || lastRequiredByLoadMeshes.vertexCount > 0)
            {
                ReleaseUnusedMeshes(ref streamer, ref lastRequiredByLoadMeshes, cmdBuffer);
            }

            // Flushed after this call's loads and releases and before the allocator update.
            ApplyGPULODStates(ref streamer, cmdBuffer);

            ClusterMeshStreamerAllocator.Update(ref streamer.allocator, in context, lastRequiredByLoadMeshes, in streamer.shader, cmdBuffer);
        }

        public static void OnStreamingEnd(ref ClusterMeshStreamer streamer, CommandBuffer cmdBuffer)
        {
            if (streamer.preloadingMode == PreloadingMode.All)
            {
                return;
            }

            // The sample markers name this pass in GPU profiler captures.
            cmdBuffer.BeginSample("ClusterMeshStreamer.RemoveFeedbackDuplicates");
            ClusterMeshStreamerFeedback.RemoveFeedbackDuplicates(ref streamer.feedback, in streamer.shader, cmdBuffer, true);
            cmdBuffer.EndSample("ClusterMeshStreamer.RemoveFeedbackDuplicates");
        }

        private static IndexVertexCount UnloadLOD(ref ClusterMeshStreamer streamer,
            CommandBuffer cmdBuffer,
            uint lodIndex)
        {
            uint lodVisibilityIndex = streamer.lodStates[lodIndex].visibilityIndex;
            // uint.MaxValue makes GetSortedWeight give this entry weight 0, the lowest weight any
            // entry can get.
            streamer.lodVisibilityStates[lodVisibilityIndex].frameIndex = uint.MaxValue;
            return ApplyLODState(ref streamer, cmdBuffer, lodIndex, false);
        }

        // Flush GPU LOD state updates.
        private static void ApplyGPULODStates(ref ClusterMeshStreamer streamer, CommandBuffer cmdBuffer)
        {
            // When nothing is pending, no GPU work is recorded, so a second call in the same frame
            // adds nothing.
            if (streamer.lodGroupUploadStatesCount > 0)
            {
                cmdBuffer.BeginSample("ClusterMeshStreamer.ApplyGPULODGroupStates");

                cmdBuffer.SetBufferData(
                    streamer.lodGroupUploadStatesBuffer, streamer.lodGroupUploadStates, 0, 0, (int)streamer.lodGroupUploadStatesCount
                );

                // Dispatches the compute pass that applies the uploaded entries to
                // lodGroupStatesBuffer, using the pending count as its entry count.
                ClusterMeshStreamerShader.UpdateLODGroupsStates(
                    in streamer.shader, cmdBuffer, streamer.lodGroupUploadStatesCount,
                    streamer.lodGroupUploadStatesBuffer, streamer.lodGroupStatesBuffer
                );

                cmdBuffer.EndSample("ClusterMeshStreamer.ApplyGPULODGroupStates");
                streamer.lodGroupUploadStatesCount = 0;
            }
        }

        /// <summary>
        /// Keeps the low 16 bits, so 0x12345 becomes 0x2345.
        /// </summary>
        private static uint PackUShort(uint value) => value & 0xffff;

        /// <summary>
        /// Maps every global LOD index to its group, local position and group size. Each group
        /// fills lodsIndices from firstLODIndex to firstLODIndex + lodCount - 1. Indices no group
        /// covers stay zeroed, and a group reaching past lodsCount throws IndexOutOfRangeException.
        /// </summary>
        public static unsafe LODIndex[] BuildLODsIndices(uint lodsCount, ClusterLODGroupDescription* lodGroups, uint lodGroupsCount)
        {
            var lodsIndices = new LODIndex[lodsCount];

            for (uint i = 0; i < lodGroupsCount; ++i)
            {
                var lodGroup = lodGroups[i];

                for (uint lodIndex = 0; lodIndex < lodGroup.lodCount; ++lodIndex)
                {
                    LODIndex lodIndex_;
                    lodIndex_.lodGroupIndex = i;
                    lodIndex_.lodIndex = lodIndex;
                    lodIndex_.lodsCount = lodGroup.lodCount;

                    lodsIndices[lodGroup.firstLODIndex + lodIndex] = lodIndex_;
                }
            }

            return lodsIndices;
        }

        // -- Private Helpers on LOD Visibility State --

        unsafe private static uint GetSortedWeight(LODVisibilityState* state, ref ClusterMeshStreamer streamer)
        {
            // Later frames give smaller weights. The LOD's position within its group is then
            // subtracted when that cannot underflow, so within one frame a lower position weighs
            // more. Example: frame 100 at local LOD 2 gives uint.MaxValue - 102, while local LOD 0
            // gives uint.MaxValue - 100.
            uint sortedWeight = uint.MaxValue - state->frameIndex;

            uint lodIndex = streamer.lodsIndices[state->lodIndex].lodIndex;
            if (sortedWeight >= lodIndex)
                sortedWeight -= lodIndex;
            return sortedWeight;
        }

        unsafe private static void RegisterSortedIndirection(LODVisibilityState* state, ref ClusterMeshStreamer streamer, uint index)
        {
            // Points the LOD's state back at its entry's new position in lodVisibilityStates.
            // OnStreamingBegin and UnloadLOD reach the entry only through this index, so it must
            // be updated whenever entries move.
            streamer.lodStates[state->lodIndex].visibilityIndex = index;
        }
    }
}
