/*
 * Builds and tracks ray tracing geometry for terrain quadtree nodes. It uses one large vertex
 * buffer split into up to 512 tile slots of 257×257 vertices, plus one shared index buffer for a
 * 256×256 quad grid. Node data is keyed by absolute quadtree index. Execute runs three steps in a
 * fixed order. First, once per rendered frame, it clears dynamicGeometry on queued tiles. Next it
 * drains the terrain loader's unload queue, freeing each slot, enabling the parent and disabling
 * that parent's loaded children. Last it drains the load queue, allocating a slot, dispatching a
 * compute kernel to write the tile's vertices, and building its geometry config and transform. A
 * parent is disabled and its children enabled once all of its children are loaded. Dispose
 * releases both GPU buffers and the slot allocator.
 */
using Drasario.Terrain.DOTS;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Collections;
using System.Collections.Generic;
using Drasario.Graphics;
using Drasario.Common;

namespace Drasario.Terrain
{
	public unsafe class TerrainRayTracingLoader
	{
		/// <summary>
		/// Also used by the update module as its instance list capacity.
		/// </summary>
		public static readonly uint MAX_TILES_COUNT = 512;

		private static readonly int TILE_RESOLUTION = 256;
		/// <summary>
		/// Two triangles per quad: 256 × 256 × 6 = 393,216 indices.
		/// </summary>
		private static readonly int INDEX_COUNT = TILE_RESOLUTION * TILE_RESOLUTION * 6;
		/// <summary>
		/// A 256-quad side needs 257 vertices, so each tile holds 257 × 257 = 66,049 vertices.
		/// </summary>
		private static readonly int VERTEX_COUNT = (TILE_RESOLUTION + 1) * (TILE_RESOLUTION + 1);

		static class Uniforms
		{
			public static readonly int HeightMapsProperty = Shader.PropertyToID("_HeightMaps");
			public static readonly int TileIndexProperty = Shader.PropertyToID("_TileIndex");
			public static readonly int VertexStartProperty = Shader.PropertyToID("_VertexStart");
			public static readonly int SideSizeProperty = Shader.PropertyToID("_SideSize");
			public static readonly int ResolutionProperty = Shader.PropertyToID("_Resolution");
			public static readonly int OutVertexBufferProperty = Shader.PropertyToID("_OutVertexBuffer");
		}

		public Dictionary<int, TerrainRayTracingNodeData> LoadedNodesDictionary { get => _loadedNodeDictonary; }

		private ComputeKernel						_buildTerrainTileKernel;
		/// <summary>
		/// A single float3 position in stream 0, matching the 12-byte stride of the vertex buffer.
		/// </summary>
		private static VertexAttributeDescriptor[]	vertexAttributeDescriptors = new VertexAttributeDescriptor[]
		{
			new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0)
		};

		private GraphicsBuffer						_vertexPositionBuffer;
		private GraphicsBuffer						_indexBuffer;		
		private Material							_material;

		/// <summary>
		/// Hands out tile slot indices; a slot index multiplied by VERTEX_COUNT gives that tile's
		/// first vertex.
		/// </summary>
		private GraphicsIndexAllocator				_vertexBufferFreeList;
		private Dictionary<int, TerrainRayTracingNodeData> _loadedNodeDictonary;
		/// <summary>
		/// Node indices whose dynamicGeometry flag is cleared by UpdateTilesToRebuild on a later
		/// rendered frame.
		/// </summary>
		private List<int>							_tilesToRebuild;
		/// <summary>
		/// Set to int.MinValue so the first rendered frame index will normally differ and trigger
		/// the refresh.
		/// </summary>
		private int									_lastRefreshFrameIndex = int.MinValue;

		public TerrainRayTracingLoader(ComputeShader computeShader, Shader shader)
		{
			// An early return leaves every field unset, and IsCreated then returns false because
			// _material stays null.
			if (computeShader == null || shader == null)
			{
				return;
			}

			// Kernels init
			_buildTerrainTileKernel = ComputeKernel.TryCreate(computeShader, "BuildTerrainTile");

			// Create material
			_material = new Material(shader);

			// Dictonaries init
			_vertexBufferFreeList = GraphicsIndexAllocator.Create(MAX_TILES_COUNT);
			_loadedNodeDictonary = new Dictionary<int, TerrainRayTracingNodeData>();
			_tilesToRebuild = new List<int>((int)MAX_TILES_COUNT);
			_lastRefreshFrameIndex = int.MinValue;

			// Create buffers
			_vertexPositionBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.Vertex, VERTEX_COUNT * (int)MAX_TILES_COUNT, sizeof(float) * 3);
			_vertexPositionBuffer.name = "_vertexPositionBuffer";
			// One tile's indices serve every tile, since each config offsets into its own slot
			// with vertexStart. Indices reach 66,048, beyond the 16-bit range, so they are 4
			// bytes.
			_indexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Index, INDEX_COUNT, 4);
			_indexBuffer.name = "_indexBuffer";
			// Uploaded once here; later work never writes the index buffer again.
			ComputeIndexBufferData(_indexBuffer, TILE_RESOLUTION, INDEX_COUNT);
		}

		public void Dispose()
		{
			ComputeKernel.Dispose(ref _buildTerrainTileKernel);
			_material = null;

			if (_vertexPositionBuffer != null)
			{
				_vertexPositionBuffer.Dispose();
				_vertexPositionBuffer = null;
			}
			if (_indexBuffer != null)
			{
				_indexBuffer.Dispose();
				_indexBuffer = null;
			}

			// The allocator is a field of a managed object, so its address can only be passed to
			// the pointer API inside a fixed block.
			fixed (GraphicsIndexAllocator* freeList = &_vertexBufferFreeList)
			{
				GraphicsIndexAllocator.Dispose(freeList);
			}
			if (_loadedNodeDictonary != null)
			{
				_loadedNodeDictonary.Clear();
				_loadedNodeDictonary = null;
			}
			_lastRefreshFrameIndex = int.MinValue;
			if (_tilesToRebuild != null)
			{
				_tilesToRebuild.Clear();
				_tilesToRebuild = null;
			}
		}

		public bool IsCreated()
		{
			return ComputeKernel.IsValid(in _buildTerrainTileKernel) &&
				_material != null &&
				_loadedNodeDictonary != null &&
				_tilesToRebuild != null &&
				_vertexPositionBuffer != null &&
				_indexBuffer != null;
		}

		/// <summary>
		/// The refresh runs first, so tiles queued by this call's unload and load steps are handled
		/// only on a later frame.
		/// </summary>
		public void Execute(CommandBuffer cmdBuffer, TerrainLoader terrainLoader)
		{
			UpdateTilesToRebuild();
			UpdateUnloadedTiles(terrainLoader);
			UpdateLoadedTiles(cmdBuffer, terrainLoader);
		}

		private void UpdateTilesToRebuild()
		{
			// Makes repeated calls within one rendered frame skip the refresh.
			if (DrasarioRenderPipeline.RenderedFrameIndex == _lastRefreshFrameIndex)
				return;

			_lastRefreshFrameIndex = DrasarioRenderPipeline.RenderedFrameIndex;

			int count = _tilesToRebuild.Count;
			for (int i = 0; i < count; i++)
			{
				int key = _tilesToRebuild[i];
				if (_loadedNodeDictonary.ContainsKey(key))
				{
					var data = _loadedNodeDictonary[key];
					// The updated copy is written back into the dictionary so the change is
					// stored.
					data.rtasGeometryConfig.dynamicGeometry = false;
					_loadedNodeDictonary[key] = data;
				}
			}
			_tilesToRebuild.Clear();
		}

		private void UpdateUnloadedTiles(TerrainLoader terrainLoader)
		{
			// Needed to convert between an absolute node index and its tile x, y and LOD.
			uint LODO_side_size = terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize;

			// First handle the nodes that need to be unloaded !
			terrainLoader.RTNodesToUnload.Sort();
			for (int i = 0; i < terrainLoader.RTNodesToUnload.Count; ++i)
			{
				int tileIdx = terrainLoader.RTNodesToUnload[i];
				// An index that is not loaded is logged and skipped; it is still dropped when the
				// queue is cleared below.
				if (!_loadedNodeDictonary.ContainsKey(tileIdx))
				{
					IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, $"Trying to unload a non present node ({tileIdx}) !");
					continue;
				}

				var tileData = _loadedNodeDictonary[tileIdx];

				// free the GPU memory
				fixed (GraphicsIndexAllocator* freeList = &_vertexBufferFreeList)
				{
					// Returns the slot for reuse by a later load; the old vertices stay in the
					// buffer until that slot is overwritten.
					GraphicsIndexAllocator.Free(freeList, in tileData.VertexBufferAllocationHandle);
				}
				
				TerrainHelpers.GetTileXYAndLOD(tileIdx, LODO_side_size, out int tileX, out int tileY, out int lod);

				// Enable the parent tile if any !
				if(lod < terrainLoader.TerrainBigFile.LODCount - 1)
				{
					// The parent is at half the coordinates one LOD up; for example tile (5, 3) at
					// LOD 0 has parent (2, 1) at LOD 1.
					int parentIdx = TerrainHelpers.GetAbsoluteQuadTreeNodeIndex(tileX / 2, tileY / 2, lod + 1, LODO_side_size);
					if (_loadedNodeDictonary.ContainsKey(parentIdx))
					{
						var parentData = _loadedNodeDictonary[parentIdx];
						parentData.enabled = true;
						_loadedNodeDictonary[parentIdx] = parentData;
						// need to rebuild it !
						_tilesToRebuild.Add(parentIdx);
					}

					// Disable the children (it will not work if we use dynamic LOD, cause some children will be present)
					var node = terrainLoader.TerrainBigFile.NodesLinearDirectAccess[parentIdx];
					foreach (TerrainBigFileQuadTreeNode child in node.Children)
					{
						if (_loadedNodeDictonary.ContainsKey(child.NodeAbsoluteIndex))
						{
							TerrainRayTracingNodeData childData = _loadedNodeDictonary[child.NodeAbsoluteIndex];
							childData.enabled = false;
							_loadedNodeDictonary[child.NodeAbsoluteIndex] = childData;
						}
					}
				}
				
				// Finally release the loaded node dictionary data
				_loadedNodeDictonary.Remove(tileIdx);
			}
			// The whole queue is cleared, including entries that were skipped.
			terrainLoader.RTNodesToUnload.Clear();
		}

		private void UpdateLoadedTiles(CommandBuffer cmdBuffer, TerrainLoader terrainLoader)
		{
			uint LODO_side_size = terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize;

			// Let's handle loading now
			int nodeToLoadCount = terrainLoader.RTNodesToLoad.Count;
			
			for (int i = 0; i < nodeToLoadCount; ++i)
			{
				int index = terrainLoader.RTNodesToLoad[i];
				// Security, should not really occur
				if (_loadedNodeDictonary.ContainsKey(index))
				{
					IDrasarioLogger.LogWarning<GraphicsLogTag>(GetType().Name, $"Trying to load a already loaded tile ({index}) !");
					continue;
				}

				TerrainRayTracingNodeData nodeData = new TerrainRayTracingNodeData();
				
				fixed (GraphicsIndexAllocator* freeList = &_vertexBufferFreeList)
				{
					nodeData.VertexBufferAllocationHandle = GraphicsIndexAllocator.Allocate(freeList);
				}
				// uint.MaxValue means no free slot. The loop stops there, and since the queue is
				// cleared afterward, the remaining entries of this call are not loaded.
				if (nodeData.VertexBufferAllocationHandle.index == uint.MaxValue)
				{
					IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, $"VertexBuffer is full!");
					break;
				}
				// Slot 3, for example, starts at vertex 3 × 66,049 = 198,147.
				uint vertexStart = nodeData.VertexBufferAllocationHandle.index * (uint)VERTEX_COUNT;
				
				cmdBuffer.BeginSample("Generate Tile Vertices");
				{
					// Generate Tile Vertices CS
					_buildTerrainTileKernel.SetComputeBufferParam(cmdBuffer, Uniforms.OutVertexBufferProperty, _vertexPositionBuffer);
					_buildTerrainTileKernel.SetComputeTextureParam(cmdBuffer, Uniforms.HeightMapsProperty, terrainLoader.HeightTextureArray.TextureArray);				
					// Selects this node's layer in the height texture array from the loader's
					// quadtree data.
					cmdBuffer.SetComputeIntParam(_buildTerrainTileKernel.ComputeShader, Uniforms.TileIndexProperty, terrainLoader.QuadTreeCPUData[index].heightTextureIndex);
					cmdBuffer.SetComputeIntParam(_buildTerrainTileKernel.ComputeShader, Uniforms.VertexStartProperty, (int)vertexStart);
					cmdBuffer.SetComputeIntParam(_buildTerrainTileKernel.ComputeShader, Uniforms.ResolutionProperty, TILE_RESOLUTION);
					cmdBuffer.SetComputeFloatParam(_buildTerrainTileKernel.ComputeShader, Uniforms.SideSizeProperty, terrainLoader.TerrainBigFile.TileSizeInMeters);
					// Dispatched over the 257 × 257 vertex grid dimensions.
					_buildTerrainTileKernel.CeilDispatch(cmdBuffer, TILE_RESOLUTION + 1, TILE_RESOLUTION + 1, 1);
				}
				cmdBuffer.EndSample("Generate Tile Vertices");

				// Generate RTAS config
				var rtasConfig = new RayTracingGeometryInstanceConfig
				{
					accelerationStructureBuildFlags = RayTracingAccelerationStructureBuildFlags.PreferFastBuild | RayTracingAccelerationStructureBuildFlags.MinimizeMemory,
					accelerationStructureBuildFlagsOverride = true,
					dynamicGeometry = true,
					enableTriangleCulling = false,
					frontTriangleCounterClockwise = false,
					layer = 0,
					material = _material,
					vertexAttributes = vertexAttributeDescriptors,
					indexBuffer = _indexBuffer,
					indexCount = INDEX_COUNT,
					indexStart = 0,
					vertexBuffer = _vertexPositionBuffer,
					vertexCount = VERTEX_COUNT,
					vertexStart = vertexStart,
					motionVectorMode = MotionVectorGenerationMode.Camera,
					subMeshFlags = RayTracingSubMeshFlags.Enabled,
				};
				// New tiles start with dynamicGeometry set; the refresh step clears it for tiles
				// later queued in _tilesToRebuild.
				nodeData.rtasGeometryConfig = rtasConfig;
				
				// Compute world position for the node
				TerrainHelpers.GetTileXYAndLOD(index, LODO_side_size, out int tileX, out int tileY, out int lod);
				Vector3 tileCenterPosition = TerrainBigFileHelper.ComputeTileCenterWorldPosition(terrainLoader.TerrainBigFile, lod, new Vector2Int(tileX, tileY));

				// Footprint scale is 2^lod on X and Z, so a LOD 2 tile is 4 times wider; Y stays
				// at 1.
				Vector3 scale = new Vector3((1 << lod), 1, (1 << lod));
				nodeData.trsMatrix = Matrix4x4.TRS(tileCenterPosition, Quaternion.identity, scale);
				// Added before the hierarchy check so this node counts as loaded among its
				// parent's children.
				_loadedNodeDictonary.Add(index, nodeData);

				// Handle hierarchy (if the four children are available just disable the parent) !								
				if (lod < terrainLoader.TerrainBigFile.LODCount - 1)
				{
					int parentIdx = TerrainHelpers.GetAbsoluteQuadTreeNodeIndex(tileX / 2, tileY / 2, lod + 1, LODO_side_size);
					TerrainBigFileQuadTreeNode parentData = terrainLoader.TerrainBigFile.NodesLinearDirectAccess[parentIdx];
					bool enableParent = true;
					// A parent with no children list is left untouched.
					if (terrainLoader.TerrainBigFile.NodesLinearDirectAccess[parentIdx].Children == null)
					{
						enableParent = false;
					}
					else
					{
						foreach (TerrainBigFileQuadTreeNode child in parentData.Children)
						{
							if (!_loadedNodeDictonary.ContainsKey(child.NodeAbsoluteIndex))
							{
								enableParent = false;
								break;
							}
						}
					}
					// The parent must already be in the dictionary here, or the indexer throws
					// KeyNotFoundException.
					if (enableParent)
					{
						TerrainRayTracingNodeData parent = _loadedNodeDictonary[parentIdx];
						parent.enabled = false;
						_loadedNodeDictonary[parentIdx] = parent;

						// Every child is enabled and queued so its dynamicGeometry flag is cleared
						// on a later frame.
						foreach (TerrainBigFileQuadTreeNode child in parentData.Children)
						{
							TerrainRayTracingNodeData childData = _loadedNodeDictonary[child.NodeAbsoluteIndex];
							childData.enabled = true;
							_loadedNodeDictonary[child.NodeAbsoluteIndex] = childData;

							_tilesToRebuild.Add(child.NodeAbsoluteIndex);
						}
					}
				}
			}
			// The queue is cleared even when the loop stopped early on a full buffer.
			terrainLoader.RTNodesToLoad.Clear();
		}

		/// <summary>
		/// Writes two triangles per grid quad with a row stride of resolution + 1; for quad (0, 0)
		/// at resolution 256 the indices are 0, 1, 257, 257, 1, 258.
		/// </summary>
		private static void ComputeIndexBufferData(GraphicsBuffer indexBuffer, int resolution, int indicesCount)
		{
			// Left uninitialized because the loops write exactly resolution × resolution × 6
			// entries, which equals INDEX_COUNT for the call in the constructor.
			NativeArray<uint> indexBufferData = new NativeArray<uint>(indicesCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
			int indexId = 0;
			for (int j = 0; j < resolution; ++j)
			{
				for (int i = 0; i < resolution; ++i)
				{
					int topLeft = i + ((resolution + 1) * j);
					int topRight = i + ((resolution + 1) * j) + 1;
					int bottomLeft = i + ((resolution + 1) * (j + 1));
					int bottomRight = i + ((resolution + 1) * (j + 1)) + 1;

					indexBufferData[indexId++] = (uint)topLeft;
					indexBufferData[indexId++] = (uint)topRight;
					indexBufferData[indexId++] = (uint)bottomLeft;
					indexBufferData[indexId++] = (uint)bottomLeft;
					indexBufferData[indexId++] = (uint)topRight;
					indexBufferData[indexId++] = (uint)bottomRight;
				}
			}

			indexBuffer.SetData(indexBufferData);
			indexBufferData.Dispose();
		}
	}
}
