/*
 * Sorts reflection probes into screen tiles or a 3D cluster grid on the GPU, following the mode of
 * the current PartitioningQuality, and publishes the result as global shader buffers and textures.
 * Create subscribes OnQualityChanged and calls it once; that handler allocates or releases the
 * buffers each mode needs. ExecuteInternal takes a command buffer, a tile data buffer and a
 * Vector4 of tile counts from its inputs and dispatches the tile or grid kernel inside a profile
 * marker. It emits two render textures, opaque and transparent tile indirection, which are invalid
 * in grid mode or with partitioning off. Destroy unsubscribes and frees kernels, markers and
 * buffers.
 */
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.SceneManagement;

namespace Drasario.Graphics
{
	public class ReflectionProbesCullingModule : IGraphicsModule
	{
		/// <summary>
		/// Owner tag under which the tile indirection textures are allocated from
		/// RenderTextureAllocator.
		/// </summary>
		private static readonly string Identifier = "Partitioning/ReflectionProbesCullingModule";

#region Kernel Names
		/// <summary>
		/// Kernel names looked up by ComputeKernel.TryCreate. The tile and debug kernels come from
		/// the tile shader and the grid kernel from the grid shader.
		/// </summary>
		private static readonly string TileCullingKernelName = "GenerateTiles";
		private static readonly string GridCullingKernelName = "CullReflectionProbes";
		private static readonly string _DrawDebugTileCullingKernelName = "DrawDebugTileCullingKernel";
#endregion

#region Shader Names & Keywords
		/// <summary>
		/// Property IDs are resolved once. The RW and plain names are bound on a kernel, while the
		/// Global names and the cluster read names are set on the command buffer for later passes.
		/// </summary>
		private static class Uniforms
		{
			// Tile
			public static readonly int MaxProbePerTileProperty = Shader.PropertyToID("_MaxProbePerTile");
			public static readonly int TileCountProperty = Shader.PropertyToID("_TileCount");
			public static readonly int TileDatasProperty = Shader.PropertyToID("_TileDatas");
			public static readonly int TileIndirectionProperty = Shader.PropertyToID("_TileIndirection");
			public static readonly int TileIndexListProperty = Shader.PropertyToID("_TileIndexList");
			public static readonly int TileIndexCountProperty = Shader.PropertyToID("_TileIndexCount");
			public static readonly int TileIndirectionTransparentProperty = Shader.PropertyToID("_TileIndirectionTransparent");
			public static readonly int TileIndexListTransparentProperty = Shader.PropertyToID("_TileIndexListTransparent");
			public static readonly int TileIndexCountTransparentProperty = Shader.PropertyToID("_TileIndexCountTransparent");

			public static readonly int WorldToCameraMatrixProperty = Shader.PropertyToID("_WorldToCameraMatrix");

			// Grid
			public static readonly int RWClusterIDsProperty = Shader.PropertyToID("_RWClusterReflectionProbeIDs");
			public static readonly int RWClusterOffsetsProperty = Shader.PropertyToID("_RWClusterReflectionProbeOffsets");
			public static readonly int MaximumCountPerClusterProperty = Shader.PropertyToID("_MaximumReflectionProbesCountPerCluster");

			// Global
			public static readonly int GlobalTileIndirectionProperty = Shader.PropertyToID("_GlobalTileIndirectionReflectionProbes");
			public static readonly int GlobalTileIndexListProperty = Shader.PropertyToID("_GlobalTileIndexListReflectionProbes");
			public static readonly int GlobalTileIndirectionTransparentProperty = Shader.PropertyToID("_GlobalTileIndirectionReflectionProbesTransparent");
			public static readonly int GlobalTileIndexListTransparentProperty = Shader.PropertyToID("_GlobalTileIndexListReflectionProbesTransparent");
			public static readonly int ClusterIDsProperty = Shader.PropertyToID("_ClusterReflectionProbeIDs");
			public static readonly int ClusterOffsetsProperty = Shader.PropertyToID("_ClusterReflectionProbeOffsets");
		}

		private static class Keywords
		{
			public static readonly string TileClusteringTransparent = "DRASARIO_TILE_CLUSTERING_TRANSPARENT";
		}
		
		/// <summary>
		/// Built from the debug kernel's shader, which is the tile culling shader.
		/// </summary>
		private struct LocalKeywords
		{
			public LocalKeyword TileClusteringTransparent;
		}
#endregion

		[SerializeField]
		private ComputeShader _tileCullingShader;
		[SerializeField]
		private ComputeShader _gridCullingShader;
		
		private ComputeKernel _tileCullingKernel;
		private ComputeKernel _gridCullingKernel;
		private ComputeKernel _drawDebugTileCullingKernel;

		/// <summary>
		/// Refreshed by OnQualityChanged; null or mode None makes ExecuteInternal bypass.
		/// </summary>
		private PartitioningQuality _partitioningQuality;
		private LocalKeywords _localKeywords;
		
#region Tile Data
		/// <summary>
		/// The index lists are grown per execution to fit the tile count. The count buffers hold a
		/// single uint and are created in OnQualityChanged.
		/// </summary>
		private GraphicsBuffer _tileIndexList;
		private GraphicsBuffer _tileIndexCount;
		private GraphicsBuffer _tileIndexListTransparent;
		private GraphicsBuffer _tileIndexCountTransparent;
#endregion

#region Grid Data
		/// <summary>
		/// Sized in OnQualityChanged from the cluster count; _clusterCount also sets the grid
		/// dispatch size.
		/// </summary>
		private GraphicsBuffer _clusterIDsBuffer;
		private GraphicsBuffer _clusterOffsetsBuffer;
		private int _clusterCount;
#endregion

		private DrasarioSRPProfileMarker _markerGrid;
		private DrasarioSRPProfileMarker _markerTile;

		/// <summary>
		/// When set, every execution hands the current camera to ReflectionProbesManager before any
		/// mode check, even when bypassing.
		/// </summary>
		[SerializeField]
		private bool _setReferenceCamera = true;

		/// <summary>
		/// The counts match the three input descriptions and two output types declared below.
		/// </summary>
		private ReflectionProbesCullingModule() : base(3, 2) {}

		/// <summary>
		/// Both culling kernels and both markers must be valid; the debug kernel is not checked.
		/// </summary>
		public override bool IsCreated()
		{
			return ComputeKernel.IsValid(in _tileCullingKernel) &&
				ComputeKernel.IsValid(in _gridCullingKernel) &&
				DrasarioSRPProfileMarker.IsValid(_markerGrid) && DrasarioSRPProfileMarker.IsValid(_markerTile);
		}
		
		/// <summary>
		/// Keywords are built after the kernels because they need the debug kernel's shader.
		/// OnQualityChanged runs once here so the buffers exist before the first execution, without
		/// waiting for a quality change. Returns true even if a kernel fails to load; IsCreated
		/// reports that.
		/// </summary>
		protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			DrasarioSRPProfileMarker.Create(ref _markerGrid,
				GridPartitioningDebugger.MarkerReflectionProbesName);
			DrasarioSRPProfileMarker.Create(ref _markerTile,
				TileClusteringDebugger.MarkerReflectionProbesName);

			_tileCullingKernel = ComputeKernel.TryCreate(_tileCullingShader, TileCullingKernelName);
			_gridCullingKernel = ComputeKernel.TryCreate(_gridCullingShader, GridCullingKernelName);
			_drawDebugTileCullingKernel = ComputeKernel.TryCreate(_tileCullingShader, _DrawDebugTileCullingKernelName);
			
			_localKeywords = new LocalKeywords()
			{
				TileClusteringTransparent = new LocalKeyword(_drawDebugTileCullingKernel.ComputeShader, Keywords.TileClusteringTransparent),
			};

			Quality.GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
			
			OnQualityChanged();

			return true;
		}

		protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
		{
			// Unsubscribing first keeps a later quality change from reallocating buffers after
			// teardown.
			Quality.GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
			
			DrasarioSRPProfileMarker.Destroy(ref _markerGrid);
			DrasarioSRPProfileMarker.Destroy(ref _markerTile);
			
			ComputeKernel.Dispose(ref _tileCullingKernel);
			ComputeKernel.Dispose(ref _gridCullingKernel);
			ComputeKernel.Dispose(ref _drawDebugTileCullingKernel);
			
			ReleaseBuffers();
			
			_partitioningQuality = null;
		}
		
		/// <summary>
		/// A single zero uint, uploaded into each counter buffer before every tile dispatch.
		/// </summary>
		private static readonly uint[] _EmptyBuffer = new uint[1];

		private void ReleaseBuffers()
		{
			GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexList);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexCount);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexListTransparent);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexCountTransparent);
			
			GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterIDsBuffer);
			GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterOffsetsBuffer);
		}

		/// <summary>
		/// Mode None or no quality releases everything. Tile mode creates only the one-element
		/// counters, since the index lists depend on the per-frame tile count. Grid mode sizes both
		/// grid buffers from ComputeClusterCount. Each branch frees the other mode's buffers, so
		/// switching from tile to grid releases all four tile buffers.
		/// </summary>
		private void OnQualityChanged()
		{
			_partitioningQuality = Quality.GraphicsQuality.GetQuality<PartitioningQuality>();
			if (_partitioningQuality == null || _partitioningQuality.Mode == PartitioningQuality.PartitioningMode.None)
			{
				ReleaseBuffers();
				return;
			}

			if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.TileClustering)
			{
				if (_tileIndexCount == null)
				{
					_tileIndexCount
						= new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint))
						{
							name = "TileClustering Reflection Probe Count (Opaque) Buffer",
						};
				}
				
				if (_tileIndexCountTransparent == null)
				{
					_tileIndexCountTransparent
						= new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint))
						{
							name = "TileClustering Reflection Probe Count (Transparent) Buffer",
						};
				}
			}
			else
			{
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexList);
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexCount);
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexListTransparent);
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexCountTransparent);
			}
			
			if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.GridPartitioning)
			{
				_clusterCount = _partitioningQuality.ComputeClusterCount();
				
				// Clamped to at least one slot per cluster: 8 per cluster over 4096 clusters gives
				// 32768 IDs, and a setting of 0 still gives 4096.
				var maxReflectionProbeIDPerCluster = Mathf.Max(_partitioningQuality.GridPartitioningQuality.maximumReflectionProbesCountPerCluster, 1) * _clusterCount;

				// Reallocated only when the size changes, so repeated quality events with the same
				// settings keep the buffer.
				if (_clusterIDsBuffer == null || _clusterIDsBuffer.count != maxReflectionProbeIDPerCluster)
				{
					GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterIDsBuffer);
					
					_clusterIDsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured,
						maxReflectionProbeIDPerCluster, sizeof(uint));
					_clusterIDsBuffer.name = "clusterIDsBuffer";
				}

				if (_clusterOffsetsBuffer == null || _clusterOffsetsBuffer.count != _clusterCount)
				{
					GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterOffsetsBuffer);
					
					// One entry of two uints per cluster.
					_clusterOffsetsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _clusterCount, sizeof(uint) * 2);
					_clusterOffsetsBuffer.name = "clusterOffsetsBuffer";
				}
			}
			else
			{
				GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterIDsBuffer);
				GraphicsHelper.ReleaseGraphicsBuffer(ref _clusterOffsetsBuffer);
			}
		}

		protected override bool ExecuteInternal(ref ScriptableRenderContext context,
			ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs,
			ref GraphicsData[] outputs)
		{
			// inputs[0] is the command buffer input; without a command buffer the module fails.
			var commandBufferData = GetCommandBuffer(in moduleParams, inputs[0]);
			var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
			if (cmdBuffer == null)
			{
				return false;
			}

			if (_setReferenceCamera)
			{
				ReflectionProbesManager.SetReferenceCamera(cmdBuffer, moduleParams.srpCamera);
			}
			
			if (_partitioningQuality == null || _partitioningQuality.Mode == PartitioningQuality.PartitioningMode.None)
			{
				return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);
			}

			// A failed tile pass still ends its profile marker before returning false.
			if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.TileClustering)
			{
				DrasarioSRPProfileMarker.Begin(ref _markerTile, cmdBuffer);
				var success = ComputeTileProbeClustering(moduleParams, inputs, outputs,
					commandBufferData, cmdBuffer);
				DrasarioSRPProfileMarker.End(ref _markerTile, cmdBuffer);

				if (!success)
				{
					return false;
				}
			}
			else if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.GridPartitioning)
			{
				DrasarioSRPProfileMarker.Begin(ref _markerGrid, cmdBuffer);
				ComputeGridProbeClustering(moduleParams, outputs, cmdBuffer);
				DrasarioSRPProfileMarker.End(ref _markerGrid, cmdBuffer);
			}

			return true;
		}

		private void ComputeGridProbeClustering(GraphicsModuleParams moduleParams, GraphicsData[] outputs, CommandBuffer cmdBuffer)
		{
			_gridCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWClusterIDsProperty, _clusterIDsBuffer);
			_gridCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWClusterOffsetsProperty, _clusterOffsetsBuffer);
			cmdBuffer.SetComputeIntParam(_gridCullingShader, Uniforms.MaximumCountPerClusterProperty, _partitioningQuality.GridPartitioningQuality.maximumReflectionProbesCountPerCluster);

			// The cube root of the cluster count is truncated, then one is added, and the result
			// is used on all three axes. A computed root of 9.99 gives 10, and an exact 10 gives
			// 11.
			var iter = (int)Mathf.Pow(_clusterCount, 1.0f / 3.0f) + 1;
			_gridCullingKernel.CeilDispatch(cmdBuffer, iter, iter, iter);

			// Published under the read names after the dispatch is recorded, so later passes in
			// this command buffer read the filled buffers.
			cmdBuffer.SetGlobalBuffer(Uniforms.ClusterIDsProperty, _clusterIDsBuffer);
			cmdBuffer.SetGlobalBuffer(Uniforms.ClusterOffsetsProperty, _clusterOffsetsBuffer);

			// Invalidate the closest output as it's not used in this mode
			outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
			outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);
		}

		/// <summary>
		/// inputs[1] must hold a valid tile data buffer, or the pass returns false. inputs[2] packs
		/// the tile counts: x and y go to _TileCount and the dispatch, while z and w size the
		/// indirection textures and the index lists.
		/// </summary>
		private bool ComputeTileProbeClustering(GraphicsModuleParams moduleParams, GraphicsData[] inputs, GraphicsData[] outputs, CommandBufferData cmdBufferData, CommandBuffer cmdBuffer)
		{
			var tileDatas = GetManagedData<GraphicsBuffer>(in moduleParams, in inputs[1]);
			if (!inputs[1].valid || tileDatas == null)
			{
				return false;
			}

			var tilePartitioningParams = GetData<Vector4>(in moduleParams, inputs[2]);
			
			ResizeTileClusteringBuffers((int) tilePartitioningParams.z, (int) tilePartitioningParams.w);
			
			// One texel per tile, two 32-bit floats each, with random write so the kernel can fill
			// it.
			var desc = new RenderTextureDescriptor((int) tilePartitioningParams.z, (int) tilePartitioningParams.w,
				GraphicsFormat.R32G32_SFloat, 0)
			{
				enableRandomWrite = true,
			};
	
			// Both textures are temporaries keyed by their global property IDs, so the IDs
			// returned next refer to them.
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.GlobalTileIndirectionProperty,
				desc, true);
			RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier,
				Uniforms.GlobalTileIndirectionTransparentProperty, desc, true);
			
			var rt = RenderTextureAllocator.RenderTargetID(Uniforms.GlobalTileIndirectionProperty);
			var rtTransparent = RenderTextureAllocator.RenderTargetID(Uniforms.GlobalTileIndirectionTransparentProperty);

			cmdBuffer.SetComputeIntParam(_tileCullingShader, Uniforms.MaxProbePerTileProperty, _partitioningQuality.TilePartitioningQuality.maximumReflectionProbesCountPerTile);

			_tileCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileDatasProperty, tileDatas);
			cmdBuffer.SetComputeVectorParam(_tileCullingShader, Uniforms.TileCountProperty,
				new Vector4(tilePartitioningParams.x, tilePartitioningParams.y, 0, 0));

			// Opaque
			_tileCullingKernel.SetComputeTextureParam(cmdBuffer, Uniforms.TileIndirectionProperty, rt);
			_tileCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileIndexListProperty, _tileIndexList);
			// Each counter is reset to 0 before the dispatch so it does not carry the previous
			// execution's value.
			cmdBuffer.SetBufferData(_tileIndexCount, _EmptyBuffer, 0, 0, 1);
			_tileCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileIndexCountProperty, _tileIndexCount);

			// Transparent
			_tileCullingKernel.SetComputeTextureParam(cmdBuffer, Uniforms.TileIndirectionTransparentProperty,
				rtTransparent);
			_tileCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileIndexListTransparentProperty,
				_tileIndexListTransparent);
			cmdBuffer.SetBufferData(_tileIndexCountTransparent, _EmptyBuffer, 0, 0, 1);
			_tileCullingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.TileIndexCountTransparentProperty,
				_tileIndexCountTransparent);
			
			cmdBuffer.SetComputeMatrixParam(_tileCullingShader, Uniforms.WorldToCameraMatrixProperty,
				moduleParams.camera.worldToCameraMatrix);

			// One dispatch fills the opaque and transparent results together.
			_tileCullingKernel.CeilDispatch(cmdBuffer, (int) tilePartitioningParams.x, (int) tilePartitioningParams.y, 1);

			cmdBuffer.SetGlobalTexture(Uniforms.GlobalTileIndirectionProperty, rt);
			cmdBuffer.SetGlobalBuffer(Uniforms.GlobalTileIndexListProperty, _tileIndexList);

			cmdBuffer.SetGlobalTexture(Uniforms.GlobalTileIndirectionTransparentProperty, rtTransparent);
			cmdBuffer.SetGlobalBuffer(Uniforms.GlobalTileIndexListTransparentProperty, _tileIndexListTransparent);

			// The outputs describe the same global textures with their descriptor, opaque first,
			// tied to this command buffer data.
			var tileClosestRTData = new RenderTextureData(Uniforms.GlobalTileIndirectionProperty, desc, true);
			outputs[0] = CreateData(in moduleParams, tileClosestRTData, cmdBufferData);

			var tileClosestRTDataTransparent =
				new RenderTextureData(Uniforms.GlobalTileIndirectionTransparentProperty, desc, true);
			outputs[1] = CreateData(in moduleParams, tileClosestRTDataTransparent, cmdBufferData);

			return true;
		}

		/// <summary>
		/// The lists only grow: 16 probes per tile over 80×45 tiles gives 3600 tiles and 57600
		/// entries. A later, smaller tile count keeps the larger buffers until leaving tile mode or
		/// Destroy releases them.
		/// </summary>
		private void ResizeTileClusteringBuffers(int tilesCountWidth, int tilesCountHeight)
		{
			var maximumReflectionProbesCountPerTile
				= _partitioningQuality.TilePartitioningQuality.maximumReflectionProbesCountPerTile;
			var tileCount = tilesCountWidth * tilesCountHeight;
			var reflectionProbeTilesListSize = maximumReflectionProbesCountPerTile * tileCount;

			if (_tileIndexList == null || _tileIndexList.count < reflectionProbeTilesListSize)
			{
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexList);

				_tileIndexList = new GraphicsBuffer(GraphicsBuffer.Target.Structured, reflectionProbeTilesListSize,
					sizeof(uint))
				{
					name = "TileClustering Reflection Probe Index List (Opaque) Buffer",
				};
			}

			if (_tileIndexListTransparent == null || _tileIndexListTransparent.count < reflectionProbeTilesListSize)
			{
				GraphicsHelper.ReleaseGraphicsBuffer(ref _tileIndexListTransparent);

				_tileIndexListTransparent = new GraphicsBuffer(GraphicsBuffer.Target.Structured, reflectionProbeTilesListSize,
					sizeof(uint))
				{
					name = "TileClustering Reflection Probe Index List (Transparent) Buffer",
				};
			}
		}
		
		/// <summary>
		/// Both outputs are invalid, so consumers see no tile indirection.
		/// </summary>
		protected override bool ByPassInternal(ref ScriptableRenderContext context,
			in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams,
			GraphicsData[] inputs, ref GraphicsData[] outputs)
		{
			outputs[0] = CreateData(in moduleParams, RenderTextureData.Invalid);
			outputs[1] = CreateData(in moduleParams, RenderTextureData.Invalid);
			return true;
		}

		/// <summary>
		/// Order matters, because ExecuteInternal reads inputs[0], [1] and [2] as these three.
		/// </summary>
		protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions,
			ref int count)
		{
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.GraphicsBuffer, true);
			graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.Vector4, true);
		}

		/// <summary>
		/// Opaque indirection is at index 0 and transparent at 1, as written by
		/// ComputeTileProbeClustering.
		/// </summary>
		protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
		{
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
			graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
		}
	}
}
