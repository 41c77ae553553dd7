/*
 * Builds per-cluster decal lists on the GPU for grid partitioning. A compute kernel fills one
 * buffer with decal indices and another with a count and start offset per cluster, and both are
 * then published as global shader buffers for later passes. Buffer sizes follow the partitioning
 * and decal quality settings, which are read at creation and again on every quality change event.
 * Execution only records the dispatch into the pooled command buffer, and it does nothing when no
 * partitioning quality exists or the mode is not grid partitioning.
 */
using System.IO;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Serialization;
using Drasario.Graphics.Quality;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
    public class DecalCullingModule : IGraphicsModule
    {
        private static readonly string Identifier = "Partitioning/DecalCullingModule";

        private static readonly string CullDecalsKernelName = "CullDecals";

        [SerializeField] private ComputeShader _gridCullingShader;

        private ComputeKernel _gridCullDecalsKernel;

        // settings
        private DecalQuality _quality;
        private PartitioningQuality _partitioningQuality;
        /// <summary>
        /// Holds maximumDecalCountPerCluster slots for each cluster and is reallocated only when
        /// that product changes.
        /// </summary>
        private GraphicsBuffer _clusterDecalIDsBuffer;
        private GraphicsBuffer _clusterDecalOffsetsBuffer;
        /// <summary>
        /// Cached from the partitioning quality in OnQualityChanged and used both for the offsets
        /// buffer length and for the dispatch size.
        /// </summary>
        private int _clusterCount;
        private DrasarioSRPProfileMarker _markerGrid;
        private DrasarioSRPProfileMarker _markerTile;

        /// <summary>
        /// One input slot, the command buffer declared in GetInputTypesInternal, and no outputs.
        /// </summary>
        private DecalCullingModule()
        : base(1, 0)
        { }

        public override bool IsCreated()
        {
            // Buffers are not checked here, because they depend on the current quality mode and
            // may be absent outside grid partitioning.
            return ComputeKernel.IsValid(in _gridCullDecalsKernel) && 
                DrasarioSRPProfileMarker.IsValid(_markerGrid) &&
                DrasarioSRPProfileMarker.IsValid(_markerTile);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _markerGrid, GridPartitioningDebugger.MarkerDecalsName);
            DrasarioSRPProfileMarker.Create(ref _markerTile, TileClusteringDebugger.MarkerDecalsName);

            _gridCullDecalsKernel = ComputeKernel.TryCreate(_gridCullingShader, CullDecalsKernelName);

            // Subscribing and then calling the handler once makes the quality fields and buffers
            // exist before the first execute, and keeps them in step with later quality changes.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribe first so that a quality change cannot reallocate buffers after they are
            // released below.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;

            DrasarioSRPProfileMarker.Destroy(ref _markerGrid);
            DrasarioSRPProfileMarker.Destroy(ref _markerTile);

            ComputeKernel.Dispose(ref _gridCullDecalsKernel);

            GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalIDsBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalOffsetsBuffer);
            
            _quality = null;
            _partitioningQuality = null;
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<DecalQuality>(null, true);
            _partitioningQuality = GraphicsQuality.GetQuality<PartitioningQuality>(null, true);

            // Outside grid partitioning no cluster buffers are needed, so any left from a previous
            // mode are freed; ExecuteInternal checks the same condition and returns before
            // touching them.
            if (!_partitioningQuality ||
                _partitioningQuality.Mode != PartitioningQuality.PartitioningMode.GridPartitioning)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalIDsBuffer);
                GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalOffsetsBuffer);
                return;
            }

            _clusterCount = _partitioningQuality.ComputeClusterCount();
            // For example, 32 decals per cluster over 4096 clusters gives 131072 IDs; the floor of
            // one keeps the buffer creatable when either factor is zero.
            int maxDecalIdCount = Mathf.Max(1, _partitioningQuality.GridPartitioningQuality.maximumDecalCountPerCluster * _clusterCount);
            // Comparing counts lets an unrelated quality change keep the existing buffer instead
            // of reallocating it.
            if (_clusterDecalIDsBuffer == null || _clusterDecalIDsBuffer.count != maxDecalIdCount)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalIDsBuffer);

                _clusterDecalIDsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured,
                    maxDecalIdCount,
                    sizeof(int));
                _clusterDecalIDsBuffer.name = "clusterDecalIDsBuffer";
            }

            if (_clusterDecalOffsetsBuffer == null || _clusterDecalOffsetsBuffer.count != _clusterCount)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterDecalOffsetsBuffer);

                _clusterDecalOffsetsBuffer = new GraphicsBuffer(
                    GraphicsBuffer.Target.Structured,
                    _clusterCount,
                    sizeof(uint) * 2); // This buffer just store the last two elements(count of decal and starting offset of decal in ID buffer)
                _clusterDecalOffsetsBuffer.name = "clusterDecalOffsetsBuffer";
            }
        }

        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            
            // A missing command buffer is reported as failure, while an inactive partitioning mode
            // below counts as success with nothing recorded.
            if (cmdBuffer == null)
            {
                return false;
            }

            if (!_partitioningQuality ||
                _partitioningQuality.Mode != PartitioningQuality.PartitioningMode.GridPartitioning)
            {
                return true;
            }

            // With decal quality missing or disabled, the kernel still runs but with a per-cluster
            // limit of zero.
            int maximumDecalCountPerCluster = _quality != null && _quality.Enabled ? _partitioningQuality.GridPartitioningQuality.maximumDecalCountPerCluster : 0;

            DrasarioSRPProfileMarker.Begin(ref _markerGrid, cmdBuffer);

            _gridCullDecalsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWClusterDecalIDsProperty, _clusterDecalIDsBuffer);
            _gridCullDecalsKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWClusterDecalOffsetsProperty, _clusterDecalOffsetsBuffer);
            cmdBuffer.SetComputeIntParam(_gridCullingShader, Uniforms.MaximumDecalCountPerClusterProperty, maximumDecalCountPerCluster);

            // Uses the truncated cube root of the cluster count plus one as the size on each axis,
            // so the cube covers every cluster: 100 clusters gives a root near 4.64, truncated to
            // 4, plus 1 gives 5, and 5×5×5 = 125 ≥ 100.
            int clusterCountTmp = (int)Mathf.Pow(_clusterCount, 1.0f / 3.0f) + 1;
            _gridCullDecalsKernel.CeilDispatch(cmdBuffer, clusterCountTmp, clusterCountTmp, clusterCountTmp);

            // Published after the dispatch is recorded, so passes later in the same command buffer
            // read the filled buffers under the read-only global names.
            cmdBuffer.SetGlobalBuffer(Uniforms.ClusterDecalIDsProperty, _clusterDecalIDsBuffer);
            cmdBuffer.SetGlobalBuffer(Uniforms.ClusterDecalOffsetsProperty, _clusterDecalOffsetsBuffer);

            DrasarioSRPProfileMarker.End(ref _markerGrid, cmdBuffer);

            return true;
        }

        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {}

        private static class Uniforms
        {
            public static readonly int RWClusterDecalIDsProperty = Shader.PropertyToID("_RWClusterDecalIDs");
            public static readonly int RWClusterDecalOffsetsProperty = Shader.PropertyToID("_RWClusterDecalOffsets");
            public static readonly int MaximumDecalCountPerClusterProperty = Shader.PropertyToID("_MaximumDecalCountPerCluster");
            public static readonly int ClusterDecalIDsProperty = Shader.PropertyToID("_ClusterDecalIDs");
            public static readonly int ClusterDecalOffsetsProperty = Shader.PropertyToID("_ClusterDecalOffsets");
        }
    }
}
