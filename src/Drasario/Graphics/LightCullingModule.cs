/*
 * Runs one GPU light-culling pass per frame, chosen by the current PartitioningQuality mode. Tile
 * clustering fills per-tile light index lists and two indirection textures, one for opaque and one
 * for transparent geometry. Grid partitioning fills a light ID buffer and a per-cluster offset
 * buffer. OnQualityChanged is subscribed in CreateInternal and called once there, so it allocates
 * or releases buffers before any ExecuteInternal call. The tile index lists are sized later, at
 * dispatch time, and kernels are validated lazily on each dispatch. Results are published as
 * global shader buffers and textures, and ByPassInternal emits two invalid outputs whenever no
 * pass runs.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using Drasario.Graphics.Quality;

namespace Drasario.Graphics
{

    /// <summary>
    /// <para>LightCullingModule is responsible of light clustering. It also *could* perform the GPU buffer computation
    /// needed for rendering lights.</para>
    /// </summary>
    public class LightCullingModule : IGraphicsModule
    {
        #region Constant / Readonly

        static readonly string Identifier = "Partitioning/LightCullingModule";
        static readonly string _CullLightsKernelName = "CullLights";
        /// <summary>
        /// C# zero-initializes this single uint, so uploading it resets a one-element counter
        /// buffer to zero before each tile dispatch.
        /// </summary>
        static readonly uint[] _emptyBuffer = new uint[1];

        #endregion

        #region Uniforms

        /// <summary>
        /// Property IDs are resolved once, when the class initializes. The Global* IDs are bound
        /// with SetGlobal* so any shader can read the results, while the others are bound only on
        /// the tile culling kernel.
        /// </summary>
        private static class TileUniforms
        {
            public static readonly int TileCountProperty = Shader.PropertyToID("_TileCount");
            public static readonly int TileDatasProperty = Shader.PropertyToID("_TileDatas");
            public static readonly int MaxLightPerTileProperty = Shader.PropertyToID("_MaxLightPerTile");

            public static readonly int TileIndexListOpaqueProperty = Shader.PropertyToID("_TileIndexListOpaque");
            public static readonly int TileIndexCountOpaqueProperty = Shader.PropertyToID("_TileIndexCountOpaque");
            public static readonly int TileIndirectionOpaqueProperty = Shader.PropertyToID("_TileIndirectionOpaque");

            public static readonly int GlobalTileIndirectionOpaqueProperty =
                Shader.PropertyToID("_GlobalTileIndirectionOpaque");

            public static readonly int GlobalTileIndexListOpaqueProperty =
                Shader.PropertyToID("_GlobalTileIndexListOpaque");

            public static readonly int GlobalTileIndexListCountOpaqueProperty =
                Shader.PropertyToID("_GlobalTileIndexListCountOpaque");

            public static readonly int TileIndexListTransparentProperty = Shader.PropertyToID("_TileIndexListTransparent");
            public static readonly int TileIndexCountTransparentProperty = Shader.PropertyToID("_TileIndexCountTransparent");
            public static readonly int TileIndirectionTransparentProperty = Shader.PropertyToID("_TileIndirectionTransparent");
            public static readonly int GlobalTileIndirectionTransparentProperty =
                Shader.PropertyToID("_GlobalTileIndirectionTransparent");
            public static readonly int GlobalTileIndexListTransparentProperty =
                Shader.PropertyToID("_GlobalTileIndexListTransparent");

            public static readonly int GlobalTileIndexListCountTransparentProperty =
                Shader.PropertyToID("_GlobalTileIndexListCountTransparent");

            public static readonly int WorldToCameraMatrixProperty = Shader.PropertyToID("_WorldToCameraMatrix");
        }

        /// <summary>
        /// The RW* IDs are write targets on the grid kernel; the other two expose the same buffers
        /// globally once the dispatch is recorded.
        /// </summary>
        private static class GridUniforms
        {
            public static readonly int RWClusterLightIDsProperty = Shader.PropertyToID("_RWClusterLightIDs");
            public static readonly int RWClusterLightOffsetsProperty = Shader.PropertyToID("_RWClusterLightOffsets");
            public static readonly int MaximumLightCountPerClusterProperty = Shader.PropertyToID("_MaximumLightCountPerCluster");

            public static readonly int ClusterOffsetProperty = Shader.PropertyToID("_ClusterOffset");
            public static readonly int ClusterLightIDsProperty = Shader.PropertyToID("_ClusterLightIDs");
            public static readonly int ClusterLightOffsetsProperty = Shader.PropertyToID("_ClusterLightOffsets");
        }

        private static class Keywords
        {
            public static readonly string TileClusteringTransparent = "DRASARIO_TILE_CLUSTERING_TRANSPARENT";
        }

        #endregion

        class LocalKeywords
        {
            public LocalKeyword TileClusteringTransparent;
        }

        private LocalKeywords _localKeywords;
        #region Serialized Fields

        /// <summary>
        /// Validated lazily in LazyInitTileCulling against _tileCullingKernelName; if it is
        /// missing, tile clustering reports failure and the module falls back to bypass outputs.
        /// </summary>
        [SerializeField]
        private ComputeShader _tileComputeShader;
        /// <summary>
        /// Validated lazily in LazyInitGridCulling against the fixed CullLights kernel name.
        /// </summary>
        [SerializeField]
        private ComputeShader _gridComputeShader;
        [SerializeField]
        private string _tileCullingKernelName = "TileCullingKernel";

        #endregion
        #region Members

        /// <summary>
        /// Refreshed on every quality change; null or mode None makes ExecuteInternal bypass
        /// entirely.
        /// </summary>
        private PartitioningQuality _partitioningQuality;

        private ComputeKernel _tileCullingKernel;

        private GraphicsBuffer _tileLightIndexListOpaque; // Max Lights per Tile * (num tiles x * num tiles y)
        private GraphicsBuffer _tileLightIndexCountOpaque; // 1
        private GraphicsBuffer _tileLightIndexListTransparent; // Max Lights per Tile * (num tiles x * num tiles y)
        private GraphicsBuffer _tileLightIndexCountTransparent; // 1

        private ComputeKernel _gridCullLightsKernel;
        private GraphicsBuffer _gridClusterLightIDsBuffer; // light ids
        private GraphicsBuffer _gridClusterLightOffsetsBuffer; // (firstID, lightCount) pair
        /// <summary>
        /// Held at zero whenever grid partitioning is not the active mode, so it only describes
        /// buffers that currently exist.
        /// </summary>
        private int _gridClusterCount;

        private DrasarioSRPProfileMarker _markerGrid;
        private DrasarioSRPProfileMarker _markerTile;

        #endregion

        /// <summary>
        /// The arguments 3 and 2 equal the counts of inputs and outputs declared in
        /// GetInputTypesInternal and GetOutputTypesInternal.
        /// </summary>
        private LightCullingModule() : base(3, 2)
        {

        }

        /// <summary>
        /// The markers are created in CreateInternal and destroyed in DestroyInternal, so their
        /// validity tracks that lifecycle.
        /// </summary>
        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_markerGrid) && DrasarioSRPProfileMarker.IsValid(_markerTile);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            DrasarioSRPProfileMarker.Create(ref _markerGrid, GridPartitioningDebugger.MarkerLightsName);
            DrasarioSRPProfileMarker.Create(ref _markerTile, TileClusteringDebugger.MarkerLightsName);

            // Subscribing and then calling the handler once makes the buffers match the current
            // quality before the first frame executes.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Unsubscribing first stops a later quality change from reallocating buffers after
            // ReleaseBuffers has run.
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _partitioningQuality = null;

            DrasarioSRPProfileMarker.Destroy(ref _markerGrid);
            DrasarioSRPProfileMarker.Destroy(ref _markerTile);

            ComputeKernel.Dispose(ref _gridCullLightsKernel);
            ReleaseBuffers();
        }

        /// <summary>
        /// Runs on every tile dispatch. A false result means the shader or kernel cannot be used
        /// this frame.
        /// </summary>
        private bool LazyInitTileCulling()
        {
            if (!ComputeKernel.Validate(ref _tileCullingKernel, _tileComputeShader, in _tileCullingKernelName))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// On failure, ComputeGridLightClustering returns before binding or dispatching anything.
        /// </summary>
        private bool LazyInitGridCulling()
        {
            return ComputeKernel.Validate(ref _gridCullLightsKernel, _gridComputeShader, in _CullLightsKernelName);
        }
        
        private void ReleaseBuffers()
        {
            GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListOpaque);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexCountOpaque);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListTransparent);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexCountTransparent);

            GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightIDsBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightOffsetsBuffer);
        }

        /// <summary>
        /// Reconciles GPU buffers with the active mode, and buffers belonging to an inactive mode
        /// are released. For tile clustering, only the two one-element counters are created here,
        /// because the index lists depend on tile counts that arrive per frame through inputs[2].
        /// </summary>
        private void OnQualityChanged()
        {
            _partitioningQuality = GraphicsQuality.GetQuality<PartitioningQuality>();
            if (_partitioningQuality == null || _partitioningQuality.Mode == PartitioningQuality.PartitioningMode.None)
            {
                ReleaseBuffers();

                // in fallback
                _gridClusterCount = 0;

                return;
            }


            // Counters are created only when missing; their single-uint size never depends on
            // quality settings.
            if(_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.TileClustering)
            {
                if (_tileLightIndexCountOpaque == null)
                {
                    _tileLightIndexCountOpaque = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint))
                    {
                        name = "TileClustering Light Count (Opaque) Buffer"
                    };
                }
                if (_tileLightIndexCountTransparent == null)
                {
                    _tileLightIndexCountTransparent = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint))
                    {
                        name = "TileClustering Light Count (Transparent) Buffer"
                    };
                }
            }
            else
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListOpaque);
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexCountOpaque);
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListTransparent);
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexCountTransparent);
            }


            // Grid buffers are recreated whenever their element count differs from the required
            // count, so they can shrink as well as grow. Tile lists, by contrast, only grow.
            if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.GridPartitioning)
            {
                _gridClusterCount = _partitioningQuality.ComputeClusterCount();

                // One slot per possible light in every cluster. For example, 8 lights per cluster
                // and 4096 clusters give 32768 uint entries.
                var gridClusterLightIDCount = _partitioningQuality.GridPartitioningQuality.maximumLightCountPerCluster * _gridClusterCount;
                if(_gridClusterLightIDsBuffer == null || _gridClusterLightIDsBuffer.count != gridClusterLightIDCount)
                {
                    GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightIDsBuffer);

                    _gridClusterLightIDsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, gridClusterLightIDCount, sizeof(uint));
                    _gridClusterLightIDsBuffer.name = "gridClusterLightIDsBuffer";
                }

                // One entry per cluster, each holding two uints (first light ID, light count), so
                // each element is 8 bytes.
                if (_gridClusterLightOffsetsBuffer == null || _gridClusterLightOffsetsBuffer.count != _gridClusterCount)
                {
                    var offsetStripeSize = sizeof(uint) + sizeof(uint); // firstLightID,lightCount
                    GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightOffsetsBuffer);

                    _gridClusterLightOffsetsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _gridClusterCount, offsetStripeSize);
                    _gridClusterLightOffsetsBuffer.name = "gridClusterLightOffsetsBuffer";
                }



            }
            else
            {
                _gridClusterCount = 0;

                GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightIDsBuffer);
                GraphicsHelper.ReleaseGraphicsBuffer(ref _gridClusterLightOffsetsBuffer);
            }

        }

        /// <summary>
        /// Reads the command buffer from inputs[0], then runs at most one culling path, because the
        /// two mode checks are mutually exclusive. It returns false, after filling bypass outputs,
        /// when no command buffer is available or tile clustering fails. Mode None bypasses but
        /// still returns true.
        /// </summary>
        protected override bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            var cmdData = GetCommandBuffer(moduleParams, inputs[0]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdData);

            if (cmdBuffer == null)
            {
                ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
                return false;
            }

            // With no quality, or with partitioning disabled, this is not treated as an error, so
            // the bypass result of true is returned.
            if (_partitioningQuality == null || _partitioningQuality.Mode == PartitioningQuality.PartitioningMode.None)
            {
                return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
            }
            else
            {
                if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.TileClustering)
                {
                    DrasarioSRPProfileMarker.Begin(ref _markerTile, cmdBuffer);

                    var status = ComputeTileLightClustering(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs, cmdData, cmdBuffer);

                    // End is recorded even when the pass failed, keeping Begin and End paired on
                    // the command buffer.
                    DrasarioSRPProfileMarker.End(ref _markerTile, cmdBuffer);


                    if (!status)
                    {
                        ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
                        return false;
                    }
                }

                if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.GridPartitioning)
                {
                    DrasarioSRPProfileMarker.Begin(ref _markerGrid, cmdBuffer);

                    ComputeGridLightClustering(ref moduleParams, ref outputs, cmdBuffer);

                    DrasarioSRPProfileMarker.End(ref _markerGrid, cmdBuffer);
                }
            }

            return true;
        }


        /// <summary>
        /// Binds the grid buffers and dispatches the kernel over a cube of clusters. It then
        /// exposes the buffers globally, and both outputs become invalid textures, because grid
        /// results are consumed only through globals.
        /// </summary>
        private void ComputeGridLightClustering(
            ref GraphicsModuleParams moduleParams,
            ref GraphicsData[] outputs,
            CommandBuffer cmdBuffer)
        {
            if (!LazyInitGridCulling())
            {
                return;
            }

            _gridCullLightsKernel.SetComputeBufferParam(cmdBuffer, GridUniforms.RWClusterLightIDsProperty, _gridClusterLightIDsBuffer);
            _gridCullLightsKernel.SetComputeBufferParam(cmdBuffer, GridUniforms.RWClusterLightOffsetsProperty, _gridClusterLightOffsetsBuffer);
            // This is set on the compute shader rather than on the kernel, so every kernel in
            // _gridComputeShader sees the same per-cluster cap.
            cmdBuffer.SetComputeIntParam(_gridComputeShader, GridUniforms.MaximumLightCountPerClusterProperty, _partitioningQuality.GridPartitioningQuality.maximumLightCountPerCluster);


            // The cube root gives a per-axis extent whose cube covers every cluster, and the +1
            // covers float truncation. For example, with 1000 clusters, Pow returns about 10,
            // truncation yields 9 or 10, and +1 gives 10 or 11, so the cube is at least 1000.
            var dispatchCount = (int)Mathf.Pow(_gridClusterCount, 1f / 3f) + 1;

            _gridCullLightsKernel.CeilDispatch(cmdBuffer, dispatchCount, dispatchCount, dispatchCount);

            // These are recorded after the dispatch, so later commands in the same buffer read the
            // freshly written light lists.
            cmdBuffer.SetGlobalBuffer(GridUniforms.ClusterLightIDsProperty, _gridClusterLightIDsBuffer);
            cmdBuffer.SetGlobalBuffer(GridUniforms.ClusterLightOffsetsProperty, _gridClusterLightOffsetsBuffer);


            outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
            outputs[1] = CreateData(moduleParams, RenderTextureData.Invalid);
            return;
        }

        /// <summary>
        /// Returns false before recording anything if the tile data buffer is missing or the kernel
        /// is invalid. Otherwise it sizes the lists, binds every input, resets both counters,
        /// dispatches one group per tile on x by y, and then publishes the lists and indirection
        /// textures globally and as outputs.
        /// </summary>
        private bool ComputeTileLightClustering(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs,
            CommandBufferData cmdBufferData,
            CommandBuffer cmdBuffer)
        {
            var tileDatasBuffer = GetManagedData<GraphicsBuffer>(moduleParams, inputs[1]);
            if (tileDatasBuffer == null)
            {
                return false;
            }

            // Without a valid kernel nothing can be dispatched, so the frame is reported as failed.
            if (!LazyInitTileCulling())
            {
                return false;
            }

            // Per the inline note, x and y are tile counts used for the dispatch, and z and w size
            // both the index lists and the indirection textures.
            var tileParams = GetData<Vector4>(moduleParams, inputs[2]); // tilesCountX, tilesCountY, width, height
            // List capacity is z * w * maximumLightsCountPerTile. For example, z=80, w=45 and a
            // cap of 32 give 115200 uint entries per list.
            ResizeTileClusteringBuffers((int)tileParams.z, (int)tileParams.w);
            cmdBuffer.SetComputeVectorParam(_tileComputeShader, TileUniforms.TileCountProperty, new Vector4(tileParams.x, tileParams.y, 0, 0));
            cmdBuffer.SetComputeMatrixParam(_tileComputeShader, TileUniforms.WorldToCameraMatrixProperty, moduleParams.camera.worldToCameraMatrix);

            // One 32-bit unsigned texel per z by w cell, with random write enabled so the compute
            // kernel can store per-tile values into it.
            var indirectionDescriptor = new RenderTextureDescriptor((int)tileParams.z, (int)tileParams.w,
                UnityEngine.Experimental.Rendering.GraphicsFormat.R32_UInt, 0) { enableRandomWrite = true };

            cmdBuffer.SetComputeIntParam(_tileComputeShader, TileUniforms.MaxLightPerTileProperty, _partitioningQuality.TilePartitioningQuality.maximumLightsCountPerTile);

            _tileCullingKernel.SetComputeBufferParam(cmdBuffer, TileUniforms.TileDatasProperty, tileDatasBuffer);

            // Allocated through RenderTextureAllocator under this module's Identifier. Point
            // filtering returns exact stored integers instead of blending neighbouring texels.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, TileUniforms.TileIndirectionOpaqueProperty, indirectionDescriptor, true, FilterMode.Point);
            var tileIndirectionOpaque = RenderTextureAllocator.RenderTargetID(TileUniforms.TileIndirectionOpaqueProperty);
            _tileCullingKernel.SetComputeTextureParam(cmdBuffer, TileUniforms.TileIndirectionOpaqueProperty, tileIndirectionOpaque);

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, TileUniforms.TileIndirectionTransparentProperty, indirectionDescriptor, true, FilterMode.Point);
            var tileIndirectionTransparent = RenderTextureAllocator.RenderTargetID(TileUniforms.TileIndirectionTransparentProperty);
            _tileCullingKernel.SetComputeTextureParam(cmdBuffer, TileUniforms.TileIndirectionTransparentProperty, tileIndirectionTransparent);

            _tileCullingKernel.SetComputeBufferParam(cmdBuffer, TileUniforms.TileIndexListOpaqueProperty, _tileLightIndexListOpaque);
            _tileCullingKernel.SetComputeBufferParam(cmdBuffer, TileUniforms.TileIndexListTransparentProperty, _tileLightIndexListTransparent);
            
            // SetBufferData is recorded into the command buffer, so each counter is zeroed on the
            // GPU timeline immediately before this frame's dispatch.
            cmdBuffer.SetBufferData(_tileLightIndexCountOpaque, _emptyBuffer, 0, 0, 1);
            _tileCullingKernel.SetComputeBufferParam(cmdBuffer, TileUniforms.TileIndexCountOpaqueProperty, _tileLightIndexCountOpaque);
            
            cmdBuffer.SetBufferData(_tileLightIndexCountTransparent, _emptyBuffer, 0, 0, 1);
            _tileCullingKernel.SetComputeBufferParam(cmdBuffer, TileUniforms.TileIndexCountTransparentProperty, _tileLightIndexCountTransparent);

            _tileCullingKernel.Dispatch(cmdBuffer, (int)tileParams.x, (int)tileParams.y, 1);

            // This is the allocated capacity of each list, which can exceed the current per-frame
            // requirement because the lists only grow.
            cmdBuffer.SetGlobalInteger(TileUniforms.GlobalTileIndexListCountOpaqueProperty, _tileLightIndexListOpaque.count);
            cmdBuffer.SetGlobalInteger(TileUniforms.GlobalTileIndexListCountTransparentProperty, _tileLightIndexListTransparent.count);

            cmdBuffer.SetGlobalBuffer(TileUniforms.GlobalTileIndexListOpaqueProperty, _tileLightIndexListOpaque);
            cmdBuffer.SetGlobalTexture(TileUniforms.GlobalTileIndirectionOpaqueProperty, tileIndirectionOpaque);

            cmdBuffer.SetGlobalBuffer(TileUniforms.GlobalTileIndexListTransparentProperty, _tileLightIndexListTransparent);
            cmdBuffer.SetGlobalTexture(TileUniforms.GlobalTileIndirectionTransparentProperty, tileIndirectionTransparent);

            // The outputs carry the same property IDs and descriptor as the temporary textures,
            // plus the command buffer data, so downstream modules can refer to the textures
            // written here.
            var opaque = new RenderTextureData(TileUniforms.TileIndirectionOpaqueProperty, indirectionDescriptor, true);
            outputs[0] = CreateData(moduleParams, opaque, cmdBufferData);

            var transparent = new RenderTextureData(TileUniforms.TileIndirectionTransparentProperty, indirectionDescriptor, true);
            outputs[1] = CreateData(moduleParams, transparent, cmdBufferData);

            return true;
        }

        /// <summary>
        /// Grow-only resize: a list is recreated only when it is missing or smaller than the
        /// required count, so a smaller screen or lower cap keeps the larger buffer. The old buffer
        /// is released before it is replaced.
        /// </summary>
        private void ResizeTileClusteringBuffers(int tilesCountWidth, int tilesCountHeight)
        {
            var maximumLightsCountPerTile = _partitioningQuality.TilePartitioningQuality.maximumLightsCountPerTile;
            var tileCounts = tilesCountWidth * tilesCountHeight;

            var listCount = maximumLightsCountPerTile * tileCounts;
            
            if (_tileLightIndexListOpaque == null || _tileLightIndexListOpaque.count < listCount)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListOpaque);
                _tileLightIndexListOpaque = new GraphicsBuffer(GraphicsBuffer.Target.Structured, listCount, sizeof(uint))
                {
                    name = "TileClustering Light Index List (Opaque) Buffer"
                };
            }
            if (_tileLightIndexListTransparent == null || _tileLightIndexListTransparent.count < listCount)
            {
                GraphicsHelper.ReleaseGraphicsBuffer(ref _tileLightIndexListTransparent);
                _tileLightIndexListTransparent = new GraphicsBuffer(GraphicsBuffer.Target.Structured, listCount, sizeof(uint))
                {
                    name = "TileClustering Light Index List (Transparent) Buffer"
                };
            }
        }


        /// <summary>
        /// Always marks both outputs invalid and returns true. ExecuteInternal overrides that
        /// result with false in its failure paths.
        /// </summary>
        protected override bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            outputs[0] = CreateData(moduleParams, RenderTextureData.Invalid);
            outputs[1] = CreateData(moduleParams, RenderTextureData.Invalid);
            return true;
        }
        

        /// <summary>
        /// The order here defines the indices ExecuteInternal relies on: 0 is the command buffer, 1
        /// is the tile data buffer and 2 is the Vector4 of tile parameters.
        /// </summary>
        protected override void GetInputTypesInternal(
            ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
            ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true); // dynamic lights list
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector4, true); // TileCount
        }
        /// <summary>
        /// Index 0 receives the opaque indirection texture and index 1 the transparent one. Both
        /// are invalid outside successful tile clustering.
        /// </summary>
        protected override void GetOutputTypesInternal(
            ref NativeArray<GraphicsDataType> graphicsDataTypes,
            ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // TileLightIndices * Opaque
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture; // TileLightIndices * Transparent (with alpha)
        }
    }
}
