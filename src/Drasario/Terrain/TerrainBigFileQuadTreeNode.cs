/*
 * Represents one node of a terrain quad tree stored in a big file. Each node may own up to four
 * children and a set of optional per-tile data blocks: albedo, normal, height, splat, density and
 * MRAO textures, spline, mesh and quad decals, and spawn seeds. Serialize writes a presence flag
 * before each block and reads newer blocks only when the node's version allows them. After
 * loading, FillLinearDirectAccessArray walks the tree to assign tile coordinates, LOD level and a
 * flat index. LoadGPUData, UnloadGPUData and cancellation then drive the per-node loaders, and
 * Unload releases everything recursively.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Streaming.BigFile;
using Drasario.Serialization;

namespace Drasario.Terrain
{
	public class TerrainBigFileQuadTreeNode : IBigFileTreeNode
	{
		/// <summary>
		/// The highest version gate in Serialize is 5. A new optional block needs this constant and
		/// a new gate raised together.
		/// </summary>
		protected const byte SERIALIZED_LATEST_VERSION = 5; 					// See GetTocSerializedLatestVersion()
		protected const byte FAR_BAKE_LEVEL = 1;

		/// <summary>
		/// This is null for a leaf. Otherwise it holds four entries in the order
		/// FillLinearDirectAccessArray expects: (x,y), (x+1,y), (x,y+1), (x+1,y+1).
		/// </summary>
		private TerrainBigFileQuadTreeNode[] _children = null;
		private TerrainAlbedoTextureBigFileData _albedoData;
		private TerrainNormalTextureBigFileData _normalData;
		private TerrainHeightTextureBigFileData _heightData;
		private TerrainSplatTextureBigFileData _splatData;
		private TerrainDensityTextureBigFileData _densityData;
		private TerrainMRAOTextureBigFileData _mraoData;
		private TerrainSplineDecalsBigFileData _splineDecalsData;
		private TerrainMeshDecalsBigFileData _meshDecalsData;
		private TerrainQuadDecalsBigFileData _quadDecalsData;
		private TerrainSpawnSeedsBigFileData _spawnSeedsData;
	
		/// <summary>
		/// These stay at -1 until FillLinearDirectAccessArray has run on this node.
		/// </summary>
		private int _nodeAbsoluteIndex = -1;
		private short _tileX = -1;
		private short _tileY = -1;
		private short _lodLevel = -1;
		private GPUDataBigFileTreeNodeDataLoader _gpuDataLoader;
		private SpawnSeedsBigFileTreeNodeDataLoader _spawnSeedsDataLoader;
		
		public TerrainBigFileQuadTreeNode[] Children { get => _children; }
		public TerrainAlbedoTextureBigFileData AlbedoData { get => _albedoData; }
		public TerrainNormalTextureBigFileData NormalData { get => _normalData; set => _normalData = value; }
		public TerrainHeightTextureBigFileData HeightData { get => _heightData; }
		public TerrainSplatTextureBigFileData SplatData { get => _splatData; }
		public TerrainDensityTextureBigFileData DensityData { get => _densityData; }
		public TerrainMRAOTextureBigFileData MRAOData { get => _mraoData; }
		public TerrainSplineDecalsBigFileData SplineDecalsData { get => _splineDecalsData; }
		public TerrainMeshDecalsBigFileData MeshDecalsData { get => _meshDecalsData; }
		public TerrainQuadDecalsBigFileData QuadDecalsData { get => _quadDecalsData; }
		public TerrainSpawnSeedsBigFileData SpawnSeedsData { get => _spawnSeedsData; set => _spawnSeedsData = value; }
		
		/// <summary>
		/// The loader is created on first access. Any read of this property, including one made
		/// only to cancel, allocates it.
		/// </summary>
		public GPUDataBigFileTreeNodeDataLoader GpuDataLoader 
		{ 
			get 
			{
				if (_gpuDataLoader == null)
				{
					_gpuDataLoader = new GPUDataBigFileTreeNodeDataLoader(this);
				}
				return _gpuDataLoader;
			}
		}
		
		public short QuadTreeTileX { get => _tileX; }
		public short QuadTreeTileY { get => _tileY; }
		
		/// <summary>
		/// Converts tree-local tiles to world tiles by adding the terrain origin. For example,
		/// _tileX 3 with origin -8 gives world tile -5. This requires _owner to be a
		/// TerrainBigFile.
		/// </summary>
		public int WorldTileX { get => _tileX + ((TerrainBigFile)_owner).TerrainXOriginInTiles; }
		public int WorldTileY { get => _tileY + ((TerrainBigFile)_owner).TerrainYOriginInTiles; }
		
		public short LODLevel { get => _lodLevel; }

		public int NodeAbsoluteIndex { get => _nodeAbsoluteIndex; }
				
		#region ISerializable API (see ISerializable.cs)	

		/// <summary>
		/// The owner is null, so this constructor does not touch any node count.
		/// </summary>
		public TerrainBigFileQuadTreeNode() : base((BigFile)null)
		{
		}

		/// <summary>
		/// Every node built with an owner adds one to the owning file's QuadTreeNodeCount.
		/// </summary>
		public TerrainBigFileQuadTreeNode(BigFile owner) : base(owner)
		{
			TerrainBigFile terrainBigFile = (TerrainBigFile)_owner;
			terrainBigFile.QuadTreeNodeCount++;
		}

		/// <summary>
		/// GPU data is released first, then children recursively, then each data block. Every
		/// reference is nulled so the node holds nothing afterwards.
		/// </summary>
		public override void Unload()
		{		
			UnloadGPUData();
			
			if (_children != null)
			{
				for (int i = 0; i < _children.Length; ++i)
				{
					if (_children[i] != null)
					{
						_children[i].Unload();
					}
				}
				_children = null;
			}
			
			if (_albedoData != null)
			{
				_albedoData.Unload();
				_albedoData = null;
			}
			
			if (_normalData != null)
			{
				_normalData.Unload();
				_normalData = null;
			}
			
			if (_heightData != null)
			{
				_heightData.Unload();
				_heightData = null;
			}
			
			if (_splatData != null)
			{
				_splatData.Unload();
				_splatData = null;
			}
			
			if (_densityData != null)
			{
				_densityData.Unload();
				_densityData = null;
			}

			if (_mraoData != null)
			{
				_mraoData.Unload();
				_mraoData = null;
			}
			
			if (_splineDecalsData != null)
			{
				_splineDecalsData.Unload();
				_splineDecalsData = null;
			}
			
			if (_meshDecalsData != null)
			{
				_meshDecalsData.Unload();
				_meshDecalsData = null;
			}
			
			if (_quadDecalsData != null)
			{
				_quadDecalsData.Unload();
				_quadDecalsData = null;
			}

			if (_spawnSeedsData != null)
			{
				_spawnSeedsData.Unload();
				_spawnSeedsData = null;
			}
			
			// The base unload runs last, after all owned data is gone.
			base.Unload();
		}

		public override byte GetTocSerializedLatestVersion() => SERIALIZED_LATEST_VERSION;
		
		/// <summary>
		/// Reading and writing must visit the blocks in the same order: children, albedo, normal,
		/// height, splat, spline decals, mesh decals, quad decals, spawn seeds, density, MRAO.
		/// </summary>
		public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			base.Serialize(serializer, parentDataVersion);
	
			// From here on the node's own version, not the caller's, is handed to children and
			// data blocks.
			parentDataVersion = _version;
			
			if (serializer.IsReading())
			{
				bool hasChildren = false;
				serializer.Serialize(ref hasChildren, "HasChildren");
				if (hasChildren)
				{
					// The four-slot array is created before SerializeObjects fills it.
					_children = new TerrainBigFileQuadTreeNode[4];
					serializer.SerializeObjects(ref _children, "Children", parentDataVersion);
				}
				
				bool hasAlbedoMap = false;
				serializer.Serialize(ref hasAlbedoMap, "HasAlbedoMap");
				if (hasAlbedoMap)
				{
					// Each block is constructed with this node as its owner before its contents
					// are read into it.
					_albedoData = new TerrainAlbedoTextureBigFileData(this);
					serializer.SerializeObject(ref _albedoData, "AlbedoMap", parentDataVersion);
				}
				
				bool hasNormalMap = false;
				serializer.Serialize(ref hasNormalMap, "HasNormalMap");
				if (hasNormalMap)
				{
					_normalData = new TerrainNormalTextureBigFileData(this);
					serializer.SerializeObject(ref _normalData, "NormalMap", parentDataVersion);
				}

				bool hasHeightMap = false;
				serializer.Serialize(ref hasHeightMap, "HasHeightMap");
				if (hasHeightMap)
				{
					_heightData = new TerrainHeightTextureBigFileData(this);
					serializer.SerializeObject(ref _heightData, "HeightMap", parentDataVersion);
				}

				bool hasSplatMap = false;
				serializer.Serialize(ref hasSplatMap, "HasSplatMap");
				if (hasSplatMap)
				{
					_splatData = new TerrainSplatTextureBigFileData(this);
					serializer.SerializeObject(ref _splatData, "SplatMap", parentDataVersion);
				}
				
				bool hasSplineDecalsData = false;
				serializer.Serialize(ref hasSplineDecalsData, "HasSplineDecals");
				if (hasSplineDecalsData)
				{
					_splineDecalsData = new TerrainSplineDecalsBigFileData(this);
					serializer.SerializeObject(ref _splineDecalsData, "SplineDecals", parentDataVersion);
				}

				// Blocks added after the first version exist only in newer data. For older
				// versions their flag is not read and the field stays null.
				if (_version >= 1)
				{
					bool hasMeshDecalsData = false;
					serializer.Serialize(ref hasMeshDecalsData, "HasMeshDecals");
					if (hasMeshDecalsData)
					{
						_meshDecalsData = new TerrainMeshDecalsBigFileData(this);
						serializer.SerializeObject(ref _meshDecalsData, "MeshDecals", parentDataVersion);
					}
				}
				
				if (_version >= 2)
				{
					bool hasQuadDecalsData = false;
					serializer.Serialize(ref hasQuadDecalsData, "HasQuadDecals");
					if (hasQuadDecalsData)
					{
						_quadDecalsData = new TerrainQuadDecalsBigFileData(this);
						serializer.SerializeObject(ref _quadDecalsData, "QuadDecals", parentDataVersion);
					}
				}

				if (_version >= 3)
				{
					bool hasSpawnSeedsData = false;
					serializer.Serialize(ref hasSpawnSeedsData, "HasSpawnSeeds");
					if (hasSpawnSeedsData)
					{
						_spawnSeedsData = new TerrainSpawnSeedsBigFileData(this);
						serializer.SerializeObject(ref _spawnSeedsData, "SpawnSeeds", parentDataVersion);
					}
				}

				if (_version >= 4)
				{
					bool hasDensityMap = false;
					serializer.Serialize(ref hasDensityMap, "HasDensityMap");
					if (hasDensityMap)
					{
						_densityData = new TerrainDensityTextureBigFileData(this);
						serializer.SerializeObject(ref _densityData, "DensityMap", parentDataVersion);
					}
				}

				if (_version >= 5)
				{
					bool hasMRAOMap = false;
					serializer.Serialize(ref hasMRAOMap, "HasMRAOMap");
					if (hasMRAOMap)
					{
						_mraoData = new TerrainMRAOTextureBigFileData(this);
						serializer.SerializeObject(ref _mraoData, "MRAOMap", parentDataVersion);
					}
				}

			}
			else
			{
				// Writing emits every presence flag without version gates, in the same order the
				// reading branch expects.
				bool hasChildren = _children != null;
				serializer.Serialize(ref hasChildren, "HasChildren");
				if (hasChildren)
				{
					serializer.SerializeObjects(ref _children, "Children", parentDataVersion);
				}

				bool hasAlbedoMap = _albedoData != null;
				serializer.Serialize(ref hasAlbedoMap, "HasAlbedoMap");
				if (hasAlbedoMap)
				{
					serializer.SerializeObject(ref _albedoData, "AlbedoMap", parentDataVersion);
				}

				bool hasNormalMap = _normalData != null;
				serializer.Serialize(ref hasNormalMap, "HasNormalMap");
				if (hasNormalMap)
				{
					serializer.SerializeObject(ref _normalData, "NormalMap", parentDataVersion);
				}

				bool hasHeightMap = _heightData != null;
				serializer.Serialize(ref hasHeightMap, "HasHeightMap");
				if (hasHeightMap)
				{
					serializer.SerializeObject(ref _heightData, "HeightMap", parentDataVersion);
				}

				bool hasSplatMap = _splatData != null;
				serializer.Serialize(ref hasSplatMap, "HasSplatMap");
				if (hasSplatMap)
				{
					serializer.SerializeObject(ref _splatData, "SplatMap", parentDataVersion);
				}
				
				bool hasSplineDecalsData = _splineDecalsData != null;
				serializer.Serialize(ref hasSplineDecalsData, "HasSplineDecals");
				if (hasSplineDecalsData)
				{
					serializer.SerializeObject(ref _splineDecalsData, "SplineDecals", parentDataVersion);
				}

				bool hasMeshDecalsData = _meshDecalsData != null;
				serializer.Serialize(ref hasMeshDecalsData, "HasMeshDecals");
				if (hasMeshDecalsData)
				{
					serializer.SerializeObject(ref _meshDecalsData, "MeshDecals", parentDataVersion);
				}
				
				bool hasQuadDecalsData = _quadDecalsData != null;
				serializer.Serialize(ref hasQuadDecalsData, "HasQuadDecals");
				if (hasQuadDecalsData)
				{
					serializer.SerializeObject(ref _quadDecalsData, "QuadDecals", parentDataVersion);
				}

				bool hasSpawnSeedsData = _spawnSeedsData != null;
				serializer.Serialize(ref hasSpawnSeedsData, "HasSpawnSeeds");
				if (hasSpawnSeedsData)
				{
					serializer.SerializeObject(ref _spawnSeedsData, "SpawnSeeds", parentDataVersion);
				}

				bool hasDensityMap = _densityData != null;
				serializer.Serialize(ref hasDensityMap, "HasDensityMap");
				if (hasDensityMap)
				{
					serializer.SerializeObject(ref _densityData, "DensityMap", parentDataVersion);
				}

				bool hasMRAOMap = _mraoData != null;
				serializer.Serialize(ref hasMRAOMap, "HasMRAOMap");
				if (hasMRAOMap)
				{
					serializer.SerializeObject(ref _mraoData, "MRAOMap", parentDataVersion);
				}
			}
		}
		
		/// <summary>
		/// Children receive the big file as owner, while each data block's Owner is set to this
		/// node rather than to the file.
		/// </summary>
		public override void SetOwner(BigFile owner)
		{
			base.SetOwner(owner);
			
			if (_children != null)
			{
				for (int i = 0; i < _children.Length; ++i)
				{
					// Unlike Unload, this loop does not skip null slots, so every child entry must
					// be set.
					_children[i].SetOwner(owner);
				}
			}
			
			if (_albedoData != null)
			{
				_albedoData.Owner = this;
			}
			
			if (_normalData != null)
			{
				_normalData.Owner = this;
			}
			
			if (_heightData != null)
			{
				_heightData.Owner = this;
			}
			
			if (_splatData != null)
			{
				_splatData.Owner = this;
			}
			
			if (_densityData != null)
			{
				_densityData.Owner = this;
			}
			
			if (_mraoData != null)
			{
				_mraoData.Owner = this;
			}

			if (_splineDecalsData != null)
			{
				_splineDecalsData.Owner = this;
			}

			if (_meshDecalsData != null)
			{
				_meshDecalsData.Owner = this;
			}

			if (_quadDecalsData != null)
			{
				_quadDecalsData.Owner = this;
			}
			
			if (_spawnSeedsData != null)
			{
				_spawnSeedsData.Owner = this;
			}
		}
		
		/// <summary>
		/// Called first with the root's coordinates, this descends depth-first. Children are filled
		/// before the node itself.
		/// </summary>
		public void FillLinearDirectAccessArray(int lodLevel, int tileX, int tileY)
		{	
			TerrainBigFile terrainBigFile = (TerrainBigFile)_owner;
			
			// Recursion from top to bottom
			if (_children != null)
			{
				// Each level down lowers the LOD by one and doubles the coordinates. For example,
				// node (1,1) at LOD 3 has children (2,2), (3,2), (2,3) and (3,3) at LOD 2.
				int childLODLevel = lodLevel - 1;
				int childX = tileX * 2;
				int childY = tileY * 2;
				_children[0].FillLinearDirectAccessArray(childLODLevel, childX, childY);
				_children[1].FillLinearDirectAccessArray(childLODLevel, childX + 1, childY);
				_children[2].FillLinearDirectAccessArray(childLODLevel, childX, childY + 1);
				_children[3].FillLinearDirectAccessArray(childLODLevel, childX + 1, childY + 1);
			}
			
			// The flat index comes from tile position, LOD and the LOD0 side size of the file.
			// Tile coordinates and LOD are narrowed to short.
			_nodeAbsoluteIndex = TerrainHelpers.GetAbsoluteQuadTreeNodeIndex(tileX, tileY, lodLevel, terrainBigFile.QuadTreeLOD0SideSize);
			_tileX = (short)tileX;
			_tileY = (short)tileY;
			_lodLevel = (short)lodLevel;
			// When the direct-access array is null, only the node's own coordinates and index are
			// recorded.
			if (terrainBigFile.NodesLinearDirectAccess != null)
			{
				terrainBigFile.NodesLinearDirectAccess[_nodeAbsoluteIndex] = this;
			}
		}
		
		/// <summary>
		/// Spawn seed loading is cancelled only if that loader already exists. The GPU loader is
		/// reached through the property, which creates it if absent.
		/// </summary>
		public void TriggerPendingLoadingCancellation(bool recursive)
		{
			if (_spawnSeedsDataLoader != null)
			{
				_spawnSeedsDataLoader.TriggerPendingLoadingCancellation();
			}
			
			GpuDataLoader.TriggerPendingLoadingCancellation();
			
			if (recursive && _children != null)
			{
				for (int i = 0; i < _children.Length; ++i)
				{
					_children[i].TriggerPendingLoadingCancellation(recursive);
				}
			}
		}

		/// <summary>
		/// This does nothing unless the GPU loader reports DataUnloaded. It is async void, so the
		/// caller cannot await it.
		/// </summary>
		public async void LoadGPUData()
		{
			if (GpuDataLoader.LoadState == IBigFileTreeNodeDataLoader.DataLoadState.DataUnloaded)
			{
				GpuDataLoader.Load();
				// Control returns to the caller here, and the spawn seed load starts in a later
				// continuation.
				await Task.Yield();
				
				// The spawn seed loader is created lazily, and only for nodes that have spawn seed
				// data.
				if (SpawnSeedsData != null)
				{
					if (_spawnSeedsDataLoader == null)
					{
						_spawnSeedsDataLoader = new SpawnSeedsBigFileTreeNodeDataLoader(this);
					}
					_spawnSeedsDataLoader.Load();
				}
			}
		}
		
		/// <summary>
		/// Fields are read directly rather than through GpuDataLoader, so unloading never creates a
		/// loader just to unload it.
		/// </summary>
		public void UnloadGPUData()
		{
			if (_gpuDataLoader != null)
			{
				_gpuDataLoader.UnloadImmediate();
			}
			
			if (_spawnSeedsDataLoader != null)
			{			
				_spawnSeedsDataLoader.Unload();
			}
		}
        #endregion
	}
}
