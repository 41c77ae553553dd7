/*
 * Configures the MRAO texture layer for the shared terrain texture loader. It routes data into the
 * loader's MRAO texture array, takes BC7 UNorm upload textures from the pool, and reports a
 * one-byte texel stride.
 */
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    /// <summary>
    /// Big File Tree Node Texture Data for Terrain MRAO Texture
    /// </summary>
    public class TerrainMRAOTextureBigFileData : TerrainTextureBigFileData
    {
        public TerrainMRAOTextureBigFileData(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return terrainLoader.MRAOTextureArray;
        }

        /// <summary>
        /// Returns false when there is no loader. forceLinear has no effect because the packed
        /// channels are not colour, so the format is always UNorm. The sizes go through
        /// GetMultipleUp with 4 for BC7's 4x4 blocks.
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

        /// <summary>
        /// BC7 stores 16 bytes per 4x4 block, which is one byte per texel.
        /// </summary>
        protected override float GetTextureTexelStride()
        {
            return 1f;
        }
    }
}
