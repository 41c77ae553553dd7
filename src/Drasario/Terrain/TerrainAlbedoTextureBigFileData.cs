/*
 * Supplies the albedo-specific choices for the shared terrain texture loader: which texture array
 * receives the data, how an intermediate upload texture is taken from the loader's pool, the BC7
 * compression format, and the texel stride.
 */
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using System.IO;
using Drasario.Terrain;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    /// <summary>
    /// Big File Tree Node Texture Data for Terrain albedo Texture
    /// </summary>
    public class TerrainAlbedoTextureBigFileData : TerrainTextureBigFileData
    {
        public TerrainAlbedoTextureBigFileData(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return terrainLoader.AlbedoTextureArray;
        }

        /// <summary>
        /// Returns false when the owning big file has no loader. The dimensions go through
        /// GetMultipleUp with 4, matching BC7's 4x4 compression blocks. forceLinear picks UNorm
        /// over sRGB, so colour data is sampled with gamma decoding unless linear is forced.
        /// </summary>
        protected override bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
        {
            TerrainLoader terrainLoader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
            if (terrainLoader != null)
            {
                return terrainLoader.UploadTexturePool.TryAcquire(
                    TerrainHelpers.GetMultipleUp(width, 4),
                    TerrainHelpers.GetMultipleUp(height, 4),
                    forceLinear ? GraphicsFormat.RGBA_BC7_UNorm : GraphicsFormat.RGBA_BC7_SRGB,
                    ref texture);
            }
            else
                return false;
        }

        protected override BCnCompresser.CompressionFormat GetTextureCompressionFormat()
        {
            return BCnCompresser.CompressionFormat.BC7;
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
