/*
 * Serves as the top object of a terrain big file. It holds the quad tree root and the terrain's
 * size and origin in tiles. Serialize handles the extents when the version allows, then the node
 * count, the LOD count and the whole tree, and afterwards propagates the owner through every node.
 */
using Drasario.Common;
using Drasario.Streaming.BigFile;
using Drasario.Serialization;

namespace Drasario.Terrain
{
	public class TerrainBigFileRoot : IBigFileRoot
	{
		protected const byte SERIALIZED_LATEST_VERSION = 1; 					// See GetTocSerializedLatestVersion()
	
		private TerrainBigFileQuadTreeNode _quadTreeRoot = null;
		private int _terrainWidthInTiles = 0;
		private int _terrainHeightInTiles = 0;
		private int _terrainXOriginInTiles = 0;
		private int _terrainYOriginInTiles = 0;
		
		public TerrainBigFileQuadTreeNode QuadTreeRoot { get => _quadTreeRoot; }
		
		public int TerrainWidthInTiles { get => _terrainWidthInTiles; }
		public int TerrainHeightInTiles { get => _terrainHeightInTiles; }
		public int TerrainXOriginInTiles { get => _terrainXOriginInTiles; }
		public int TerrainYOriginInTiles { get => _terrainYOriginInTiles; }
				
		#region ISerializable API (see ISerializable.cs)	

		/// <summary>
		/// Creating the root node here adds one to the file's QuadTreeNodeCount through the node
		/// constructor.
		/// </summary>
		public TerrainBigFileRoot(BigFile owner, int terrainWidthInTiles, int terrainHeightInTiles, int terrainXOriginInTiles, int terrainYOriginInTiles) : base(owner)
		{
			_quadTreeRoot = new TerrainBigFileQuadTreeNode(owner);
			_terrainWidthInTiles = terrainWidthInTiles;
			_terrainHeightInTiles = terrainHeightInTiles;
			_terrainXOriginInTiles = terrainXOriginInTiles;
			_terrainYOriginInTiles = terrainYOriginInTiles;
		}

		public override void Unload()
		{
			_quadTreeRoot.Unload();
			_quadTreeRoot = null;
			base.Unload();
		}

		public override byte GetTocSerializedLatestVersion() => SERIALIZED_LATEST_VERSION;
				
		public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
		{
			base.Serialize(serializer, parentDataVersion);
	
			parentDataVersion = _version;
			TerrainBigFile terrainBigFile = (TerrainBigFile)_owner;

			// Terrain extents exist only from version 1 on. Older data keeps the values the fields
			// already hold.
			if (_version >= 1)
			{
				serializer.Serialize(ref _terrainWidthInTiles, "TerrainWidth");
				serializer.Serialize(ref _terrainHeightInTiles, "TerrainHeight");
				serializer.Serialize(ref _terrainXOriginInTiles, "TerrainXOrigin");
				serializer.Serialize(ref _terrainYOriginInTiles, "TerrainYOrigin");
			}

			// The count is copied through a local because a property cannot be passed by ref. The
			// result is written back, so after a read the file holds the stored count.
			int nodeCount = terrainBigFile.QuadTreeNodeCount;
			serializer.Serialize(ref nodeCount, "QuadTreeNodeCount");
			terrainBigFile.QuadTreeNodeCount = nodeCount;
			
			int lodCount = terrainBigFile.LODCount;
			serializer.Serialize(ref lodCount, "LODCount");
			terrainBigFile.LODCount = lodCount;
				
			serializer.SerializeObject(ref _quadTreeRoot, "QuadTreeRoot", parentDataVersion);

			// Owners are reapplied after the tree is serialized, so freshly read nodes and data
			// blocks point at the correct file and node.
			_quadTreeRoot.SetOwner(_owner);
		}		
        #endregion
	}
}
