/*
 * Specializes terrain texture loading for splat maps: it targets the loader's SplatTextureArray,
 * takes single-channel R8_UNorm upload textures from the pool, and reports a stride of 1.0 per
 * texel.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;

namespace Drasario.Terrain
{
    public class TerrainSplatTextureBigFileData : TerrainTextureBigFileData
    {
        public TerrainSplatTextureBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }

        protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return terrainLoader.SplatTextureArray;
        }

        protected override bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
        {
            TerrainLoader terrainLoader = ((TerrainBigFile)(_owner.Owner)).TerrainLoader;

            // Acquisition fails when the owning terrain has no loader, as well as when the pool
            // has no matching texture.
            return terrainLoader != null && terrainLoader.UploadTexturePool.TryAcquire(width, height, GraphicsFormat.R8_UNorm, ref texture);
        }

        protected override float GetTextureTexelStride()
        {
            return 1.0f;
        }
    }
}
