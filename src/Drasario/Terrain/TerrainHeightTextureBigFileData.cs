/*
 * Loads the height layer of a terrain node as an uncompressed single-channel float texture,
 * together with a two-float minimum/maximum height header. The synchronous and asynchronous read
 * paths both consume the same two floats at the current position before the texture data. The
 * texture side is larger than the other layers by the big file's heightmap margin.
 */
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using System.IO;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    /// <summary>
    /// Big File Tree Node Texture Data for Terrain height Texture
    /// </summary>
    public class TerrainHeightTextureBigFileData : TerrainTextureBigFileData
    {
        public float[] MinMaxHeight { get => _minMaxHeight; }
        /// <summary>
        /// Index 0 holds the minimum height and index 1 the maximum. The array is refilled in place
        /// on each load.
        /// </summary>
        float[] _minMaxHeight = new float[]{ 0, 0 };

        public TerrainHeightTextureBigFileData(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        protected override TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return terrainLoader.HeightTextureArray;
        }

        /// <summary>
        /// Dimensions are not rounded: R32_SFloat is uncompressed, so it has no block alignment.
        /// </summary>
        protected override bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
        {
            TerrainLoader terrainLoader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
            return terrainLoader != null &&
                terrainLoader.UploadTexturePool.TryAcquire(
                width,
                height,
                GraphicsFormat.R32_SFloat,
                ref texture);
        }

        protected override void LoadSpecificData(BinaryReader binaryReader)
        {
            _minMaxHeight[0] = binaryReader.ReadSingle();
            _minMaxHeight[1] = binaryReader.ReadSingle();
        }

        /// <summary>
        /// Queues an 8-byte read straight into the pinned array at the current offset. It then
        /// moves the offset forward and shrinks the remaining size by 8, so later commands start
        /// after the header. For example, offset 100 and size 1000 become 108 and 992.
        /// </summary>
        protected override unsafe void LoadSpecificData(ref AsyncReadCommandBuffer readCmdBuffer, ref long wholeDataOffset, ref long wholeDataSizeInBytes)
        {
            fixed (float* ptr = _minMaxHeight)
            {
                int offsetSize = sizeof(float) * 2;
                AsyncReadCommandBuffer.AddCommand(ref readCmdBuffer, (byte*)ptr, wholeDataOffset, offsetSize);
                wholeDataOffset += offsetSize;
                wholeDataSizeInBytes -= offsetSize;
            }
        }

        /// <summary>
        /// For example, a TextureSideSize of 256 with a HeightmapAdditionnalSize of 4 gives a
        /// 260-texel side.
        /// </summary>
        protected override int GetTextureSideSize()
        {
            return ((TerrainBigFile)_owner.Owner).TextureSideSize + ((TerrainBigFile)_owner.Owner).HeightmapAdditionnalSize;
        }

        /// <summary>
        /// One 32-bit float per texel, which is four bytes.
        /// </summary>
        protected override float GetTextureTexelStride()
        {
            return 4f;
        }
    }
}
