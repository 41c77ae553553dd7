/*
 * Collects the size and format of every texture the cluster texture streamer holds into a
 * persistent NativeArray and sums their byte sizes. It covers the static texture arrays and the
 * physical textures of each streaming virtual texture stack. Static arrays come first in that
 * array, followed by the physical textures stack by stack. ToString renders the totals and, on
 * request, one line per texture. Each Generate must be paired with a Dispose to free the array.
 */
using Drasario.Graphics.StreamingVirtualTextures;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public struct ClusterTextureStreamerDebugStatistics
    {
        public struct ClusterTextureDebugStatistics
        {
            public int width;
            public int height;
            public int slice;
            public TextureFormat format;
            public ulong sizeInBytes;

            public static string ToString(in ClusterTextureDebugStatistics stats) =>
                $"{stats.width}x{stats.height}, {stats.slice} slices, {stats.format}, {GraphicsHelper.MemoryToString(stats.sizeInBytes)}";
        }

        public int maxWidth;
        public int maxHeight;
        public ulong maxTextureArraySizeInBytes;
        public ulong totalSizeInBytes;
        public NativeArray<ClusterTextureDebugStatistics> textureStats;

        //Video Memory
        public ulong svtSharedMemorySize;
        public ulong svtVideoMemorySize;
        public ulong svtReadbackMemorySize;

        public static ClusterTextureStreamerDebugStatistics Generate(in ClusterTextureStreamer textureStreamer)
        {
            var stats = new ClusterTextureStreamerDebugStatistics();

            //Regular textures

            var textureArraysCount = textureStreamer.staticSystem.textureArrays != null ? textureStreamer.staticSystem.textureArrays.Length : 0;

            //VT
            var svtStacksCount = StreamingVirtualTexture.GetStackCount();
            // Physical textures are counted across all stacks up front so the array can be sized
            // before it is filled.
            uint svtPhysicalTextureArraysCount = 0;
            for (uint stackIndex = 0; stackIndex < svtStacksCount; ++stackIndex)
            {
                svtPhysicalTextureArraysCount += StreamingVirtualTexture.GetPhysicalTextureCount(stackIndex);
            }

            // A persistent allocation survives past the frame; Dispose releases it.
            stats.textureStats = new NativeArray<ClusterTextureDebugStatistics>((int)(textureArraysCount + svtPhysicalTextureArraysCount), Allocator.Persistent);

            ulong totalSize = 0;

            int maxWidth = 0;
            int maxHeight = 0;
            ulong maxTextureArraySize = 0;

            for (int textureIndex = 0; textureIndex < textureArraysCount; ++textureIndex)
            {
                var texture = textureStreamer.staticSystem.textureArrays[textureIndex].texture;
                ulong sizeInBytes = 0;
                if (texture != null)
                {
                    TextureAttribute attributes = TextureHelper.GetTextureAttribute(texture.format);
                    // Casting to long before multiplying avoids int overflow. A 2048×2048 array
                    // with 16 slices at 32 bits per pixel is 2,147,483,648 bits, above
                    // int.MaxValue, and 268,435,456 bytes after dividing by 8. The formula counts
                    // no mip levels.
                    sizeInBytes = (ulong)((long)texture.width * texture.height * texture.depth * (long)(ulong)attributes.bitsPerPixel) / 8;

                    stats.textureStats[textureIndex] = new ClusterTextureDebugStatistics
                    {
                        width = texture.width,
                        height = texture.height,
                        slice = texture.depth,
                        sizeInBytes = sizeInBytes,
                        format = texture.format
                    };

                    // Maximum width, height and size cover only the static arrays; the virtual
                    // texture loop below does not update them.
                    maxWidth = Mathf.Max(maxWidth, texture.width);
                    maxHeight = Mathf.Max(maxHeight, texture.height);

                    maxTextureArraySize = (maxTextureArraySize > sizeInBytes) ? maxTextureArraySize : sizeInBytes;
                }
                else
                {
                    // A null slot still gets an entry so indices stay aligned with textureArrays.
                    // It records zero size, with Alpha8 as the format.
                    stats.textureStats[textureIndex] = new ClusterTextureDebugStatistics
                    {
                        width = 0,
                        height = 0,
                        slice = 0,
                        sizeInBytes = 0,
                        format = TextureFormat.Alpha8
                    };
                }

                totalSize += sizeInBytes;
            }

            int svtCounter = 0;
            for (uint stackIndex = 0; stackIndex < svtStacksCount; ++stackIndex)
            {
                uint textureCount = StreamingVirtualTexture.GetPhysicalTextureCount(stackIndex);

                for (uint index = 0; index < textureCount; ++index)
                {
                    var texture = StreamingVirtualTexture.GetPhysicalTexture(stackIndex, index);

                    TextureAttribute attributes = TextureHelper.GetTextureAttribute(texture.format);
                    // Physical textures are treated as single-slice, so depth is left out of the
                    // size.
                    ulong sizeInBytes = (ulong)((long)texture.width * texture.height * (long)(ulong)attributes.bitsPerPixel) / 8;

                    // svtCounter keeps counting across stacks, placing each entry right after the
                    // static arrays and earlier stacks.
                    stats.textureStats[textureArraysCount + svtCounter++] = new ClusterTextureDebugStatistics
                    {
                        width = texture.width,
                        height = texture.height,
                        slice = 1,
                        sizeInBytes = sizeInBytes,
                        format = texture.format
                    };

                    totalSize += sizeInBytes;
                }
            }

            // These three figures come from the virtual texture system and are not added to
            // totalSizeInBytes.
            StreamingVirtualTexture.ReportStatistics(out stats.svtSharedMemorySize, out stats.svtReadbackMemorySize, out stats.svtVideoMemorySize);

            stats.maxWidth = maxWidth;
            stats.maxHeight = maxHeight;
            stats.totalSizeInBytes = totalSize;
            stats.maxTextureArraySizeInBytes = maxTextureArraySize;

            return stats;
        }

        public static string ToString(in ClusterTextureStreamerDebugStatistics stats, bool showAll)
        {
            string out_stats =
                $"<b><color=#FFA500>Textures</color></b>\n" 
                + $"Texture Memory: {GraphicsHelper.MemoryToString(stats.totalSizeInBytes)}\n";

            // The SVT lines appear only when at least one of the three figures is nonzero.
            if (stats.svtVideoMemorySize > 0 || stats.svtSharedMemorySize > 0 || stats.svtReadbackMemorySize > 0)
            {
                out_stats += $"SVT Video Memory: {GraphicsHelper.MemoryToString(stats.svtVideoMemorySize)}\n" +
                             $"SVT Shared Memory: {GraphicsHelper.MemoryToString(stats.svtSharedMemorySize)}\n" +
                             $"SVT Readback Memory: {GraphicsHelper.MemoryToString(stats.svtReadbackMemorySize)}\n";
            }

            if (showAll)
            {
                out_stats +=
                    $"\tMax Width: {stats.maxWidth}\n" +
                    $"\tMax Height: {stats.maxHeight}\n" +
                    $"\tMax Texture Array Size: {GraphicsHelper.MemoryToString(stats.maxTextureArraySizeInBytes)}\n";

                for (int i = 0; i < stats.textureStats.Length; ++i)
                {
                    // Every entry is labeled Tex2DArray, including the virtual texture physical
                    // textures that follow the static arrays.
                    out_stats += "\t" + $"Tex2DArray {i}: {ClusterTextureDebugStatistics.ToString(stats.textureStats[i])}\n";
                }
            }

            return out_stats;
        }

        public static void Dispose(ref ClusterTextureStreamerDebugStatistics stats)
        {
            // Frees the array allocated by Generate; the other fields are plain values.
            stats.textureStats.Dispose();
        }
    }
}
