/*
 * Small numeric helpers for streaming virtual textures: alignment, mip-chain texel offsets,
 * modulo, page and mip sizes, and a stable descending merge sort over weighted entries.
 */
using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public static class StreamingVirtualTextureHelper
    {
        public struct SortEntry
        {
            // Higher is more important
            public uint weight;
            public uint index;
        }

        /// <summary>
        /// The alignment must be a power of two for the mask to work. For example, 13 aligned to 8
        /// gives (13 + 7) &amp; ~7 = 16.
        /// </summary>
        public static uint Align(uint size, uint alignment)
        {
            return (size + (alignment - 1)) & ~(alignment - 1);
        }

        public static uint GetMipChainTexelCount(uint size)
        {
            if (size <= 0)
                return 0;
            return TextureHelper.GetSquarePow2TextureMipChainTexelCount(size);
        }

        /// <summary>
        /// Offset of a mip is the base chain's texel count minus the count of the chain starting at
        /// that mip.
        /// </summary>
        public static uint GetMipTexelOffset(uint baseSize, uint mip)
        {
            uint mipSize = baseSize >> (int)mip;
            uint mipTexelCount = GetMipChainTexelCount(baseSize);
            uint surMipTexelCount = GetMipChainTexelCount(mipSize);
            return mipTexelCount - surMipTexelCount;
        }

        /// <summary>
        /// The result takes the sign of b, unlike %. For example, RealModulo(-1, 4) = -1 - 4 *
        /// floor(-0.25) = 3.
        /// </summary>
        public static int RealModulo(int a, int b)
        {
            return a - (b * (int)math.floor((float)a / (float)b));
        }

        public static uint GetPageSize(uint pageSize, uint border)
        {
            return pageSize + border * 2;
        }

        public static uint GetMipCount(uint size)
        {
            // For example, 256 gives log2 = 8, plus 1 = 9 mips.
            return (uint)math.log2((float)size) + 1;
        }

        /// <summary>
        /// Sorts the first count entries by weight, highest first, keeping the order of equal
        /// weights; tmp is scratch memory of at least count entries.
        /// </summary>
        public static unsafe void Sort(uint count, SortEntry* entries, SortEntry* tmp)
        {
            // Bottom-up merge sort that alternates buffers each pass, with runs of width 1, 2, 4
            // and so on.
            var src = entries;
            var dst = tmp;
            for (uint width = 1; width < count; width *= 2)
            {
                for (uint left = 0; left < count; left += 2 * width)
                {
                    uint mid = math.min(left + width, count);
                    uint right = math.min(left + 2 * width, count);
                    uint i = left, j = mid, k = left;
                    while (i < mid && j < right)
                        dst[k++] = src[i].weight >= src[j].weight ? src[i++] : src[j++];
                    while (i < mid)
                        dst[k++] = src[i++];
                    while (j < right)
                        dst[k++] = src[j++];
                }

                var swap = src;
                src = dst;
                dst = swap;
            }

            // After an odd number of passes the sorted data sits in tmp. For example, count 5
            // takes three passes, so it is copied back into entries.
            if (src != entries)
            {
                for (uint i = 0; i < count; ++i)
                    entries[i] = src[i];
            }
        }

        public static uint GetSwapChainBufferCount()
        {
            return 3;
        }
    }
}
