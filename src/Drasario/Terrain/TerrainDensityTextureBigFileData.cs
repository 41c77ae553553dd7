/*
 * Handles the density-map layer of a terrain node the same way as the other texture layers, and
 * also keeps the procedural placement streamer informed. Each time a node's density is applied to
 * the GPU, its tile coordinates and LOD level are registered, and the same key is removed when the
 * cooked data is unloaded. Pool textures are always BC7 UNorm.
 */
using Drasario.Graphics;
using Drasario.Graphics.ProceduralPlacement;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using System.IO;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    /// <summary>
    /// Big File Tree Node Texture Data for Terrain Density Texture
    /// </summary>
    public class TerrainDensityTextureBigFileData : TerrainTextureBigFileData
    {
        public TerrainDensityTextureBigFileData(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        /// <summary>
        /// The base upload runs before registration, so the streamer is only told about a tile once
        /// its data has been applied.
        /// </summary>
        protected override void ApplyToGPUCookedData(Texture2D temporaryTextureForLoad)
        {
            base.ApplyToGPUCookedData(temporaryTextureForLoad);
            TerrainBigFileQuadTreeNode node = (TerrainBigFileQuadTreeNode)_owner;
            ClusterInstancingProceduralDensityMapStreamer.AddLoadedDensity(node.QuadTreeTileX, node.QuadTreeTileY, node.LODLevel);
        }

        /// <summary>
        /// Unregisters with the same (tile X, tile Y, LOD) key used in ApplyToGPUCookedData, so the
        /// streamer's set stays in step with the loaded nodes.
        /// </summary>
        public override void UnLoadCookedData()
        {
            base.UnLoadCookedData();
            TerrainBigFileQuadTreeNode node = (TerrainBigFileQuadTreeNode)_owner;
            ClusterInstancingProceduralDensityMapStreamer.RemoveLoadedDensity(node.QuadTreeTileX, node.QuadTreeTileY, node.LODLevel);
        }

        protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return terrainLoader.DensityTextureArray;
        }

        /// <summary>
        /// forceLinear is ignored: density values are data, not colour, so the format is always
        /// UNorm.
        /// </summary>
        protected override bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
        {
            TerrainLoader terrainLoader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
            return terrainLoader != null &&
                terrainLoader.UploadTexturePool.TryAcquire(
                TerrainHelpers.GetMultipleUp(width, 4),
                TerrainHelpers.GetMultipleUp(height, 4),
                GraphicsFormat.RGBA_BC7_UNorm,
                ref texture);
        }

        protected override BCnCompresser.CompressionFormat GetTextureCompressionFormat()
        {
            return BCnCompresser.CompressionFormat.BC7_UNORM;
        }

        protected override float GetTextureTexelStride()
        {
            return 1f;
        }
    }
}
