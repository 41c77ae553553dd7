/*
 * Supplies density map tiles for a generated world that is split into a grid, feeding them to
 * ClusterInstancingProceduralDensityMapStreamer, and randomly marks tiles loaded or unloaded to
 * exercise that streamer. The World struct turns tile coordinates into row-major indices and
 * world-space bounds. The static delegates returned by GetCallback cast the streamer back to this
 * type to bind compute inputs, report tile bounds and centers, and say whether a tile is loaded.
 * Loaded state lives in streamedTileIndices, a permutation of all tile indices whose first
 * streamedTileCount entries are loaded. PushRandomTiles, PopRandomTiles and Reset keep that prefix
 * in step with the global AddLoadedDensity and RemoveLoadedDensity calls, and they do nothing
 * until streamedTileIndices is filled.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using Drasario.Graphics.ClusterInstancing;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Sample tile streamer that loads and unloads the density map tiles of a generated world.
    /// </summary>
    public class ClusterInstancingProceduralDensityMapStreamerSample : ClusterInstancingProceduralDensityMapStreamer.ITileStreamer,
    IGraphicsSettings
    {
        /// <summary>
        /// Identifiers derived from the class name, created once when the class is initialized.
        /// </summary>
        public static readonly IGraphicsSettings.Type Type = IGraphicsSettings.CreateType(nameof(ClusterInstancingProceduralDensityMapStreamerSample));
        public static readonly ClusterInstancingProceduralPlacement.RequestType RequestType = ClusterInstancingProceduralPlacement.CreateRequestType(nameof(ClusterInstancingProceduralDensityMapStreamerSample));

        public const string DefaultComputeShaderName = "ClusterInstancingWorldProceduralSampleCompute";
        /// <summary>
        /// Property IDs are resolved once by Shader.PropertyToID, so binding calls pass integers
        /// instead of strings.
        /// </summary>
        public static class Uniforms
        {
            /// <summary>
            /// World normal map, RWTexture2D of same size than given heightmap
            /// </summary>
            public static readonly int WorldNormalMapProperty = Shader.PropertyToID("_WorldNormalMap");
            /// <summary>
            /// World height map, RWTexture2D of same size than given heightmap
            /// </summary>
            public static readonly int WorldHeightMapProperty = Shader.PropertyToID("_WorldHeightMap");
            /// <summary>
            /// The max height of the world
            /// </summary>
            public static readonly int WorldMaxHeightProperty = Shader.PropertyToID("_WorldMaxHeight");
            /// <summary>
            /// Number of tiles per row of the map
            /// </summary>
            public static readonly int TileRowCountProperty = Shader.PropertyToID("_TileRowCount");
            /// <summary>
            /// UV size of a tile of the map
            /// </summary>
            public static readonly int TileUvSizeProperty = Shader.PropertyToID("_TileUvSize");
            /// <summary>
            /// The density of the map
            /// </summary>
            public static readonly int TileDensityMapProperty = Shader.PropertyToID("_TileDensityMap");
            /// <summary>
            /// The tile index of the current tile
            /// </summary>
            public static readonly int TileIndexProperty = Shader.PropertyToID("_TileIndex");
        }
        /// <summary>
        /// Describes the world as a square of side 2*extentsXZ centered on centerXZ, spanning
        /// heights 0 to maxHeight, and split into tileCount.x by tileCount.y tiles.
        /// </summary>
        [Serializable]
        public struct World
        {
            public int textureResolution;
            public float maxHeight;
            public float extentsXZ;
            public Vector2 centerXZ;
            /// <summary>
            /// Inputs to the Perlin height generation; the same seed gives the same height map.
            /// </summary>
            public float                heightNoiseScale;
            public int                  heightSeed;
            /// <summary>
            /// Columns (x) and rows (y) of the tile grid; tile coordinates are cast to short when
            /// passed to the density streamer.
            /// </summary>
            public uint2                tileCount;
            /// <summary>
            /// Example: centerXZ (0,0), extentsXZ 50 and maxHeight 30 give min (-50,0,-50), size
            /// (100,30,100) and center (0,15,0).
            /// </summary>
            public static Bounds GetWorldBounds(in World world)
            {
                Vector3 min = new Vector3(world.centerXZ.x - world.extentsXZ, 0, world.centerXZ.y - world.extentsXZ);
                Vector3 size = new Vector3(world.extentsXZ*2, world.maxHeight, world.extentsXZ*2);
                return new Bounds(min + size*0.5f, size);
            }
            /// <summary>
            /// Each tile spans the full world height and an equal share of X and Z. With the world
            /// above and tileCount (4,2), tiles are 25 by 50, and tile (1,1) starts at (-25,0,0)
            /// with center (-12.5,15,25). Coordinates outside the grid are not rejected and give
            /// bounds past the world edge.
            /// </summary>
            public static Bounds GetTileBounds(in World world, uint tileX, uint tileY)
            {
                var worldBounds = GetWorldBounds(world);
                var tileSize = new Vector3(worldBounds.size.x / world.tileCount.x, worldBounds.size.y, worldBounds.size.z / world.tileCount.y);
                var tileMin = worldBounds.min + new Vector3(tileX * tileSize.x, 0, tileY * tileSize.z);
                return new Bounds(tileMin + tileSize * 0.5f, tileSize);
            }
            /// <summary>
            /// Row-major inverse of GetTileIndex: with tileCount.x 4, index 5 gives y 1 and x 5-4 =
            /// 1.
            /// </summary>
            public static uint2 GetTileXY(in World world, uint tileIndex)
            {
                var tileY = tileIndex / world.tileCount.x;
                var tileX = tileIndex - tileY*world.tileCount.x;
                return new uint2(tileX, tileY);
            }
            /// <summary>
            /// Row-major index: tile (1,1) with tileCount.x 4 gives 1*4+1 = 5.
            /// </summary>
            public static uint GetTileIndex(in World world, uint tileX, uint tileY)
            {
                return tileY * world.tileCount.x + tileX;
            }
        }
        /// <summary>
        /// Generated terrain inputs bound to the sampling kernel; the owning MonoBehaviour creates
        /// and releases them.
        /// </summary>
        public Texture2D             heightMap;
        public RenderTexture         normalMap;
        /// <summary>
        /// Candidate density textures; BindLocals picks one at random on each bind.
        /// </summary>
        public Texture2D[]           randomDensityMaps;
        public World                 world;
        // State
        public uint                  layerCount;
        /// <summary>
        /// A tile is loaded exactly when its index sits in
        /// streamedTileIndices[0..streamedTileCount); entries from streamedTileCount onward are
        /// unloaded.
        /// </summary>
        public uint streamedTileCount;
        public uint[] streamedTileIndices;

        /// <summary>
        /// Loads up to askStreamingCount random unloaded tiles and stops once every tile is loaded.
        /// Each pick is swapped from the unloaded tail into the first unloaded slot and the count
        /// grows, so the prefix stays exactly the loaded set. Example: with [0,1,2,3] and count 1,
        /// picking slot 3 gives [0,3,2,1] and count 2, and tile 3 is added.
        /// </summary>
        public static void PushRandomTiles(ref ClusterInstancingProceduralDensityMapStreamerSample streamer, uint askStreamingCount)
        {
            // A uint is never negative, so the count check only catches zero; a null index array
            // means the streamer was never set up or has been disposed.
            if (streamer.streamedTileIndices == null || askStreamingCount <= 0)
            {
                return;
            }
            for (var i = 0U; i < askStreamingCount; ++i)
            {
                if (streamer.streamedTileCount >= (streamer.world.tileCount.x * streamer.world.tileCount.y))
                {
                    break;
                }
                // Random.Range with an int min and max uses the int overload, so the
                // exclusive max keeps the pick inside the unloaded tail.
                var randIndice = (uint)UnityEngine.Random.Range((int)streamer.streamedTileCount, (int)(streamer.world.tileCount.x * streamer.world.tileCount.y));
                // pick up 
                var tileIndex = streamer.streamedTileIndices[randIndice];
                // postfix++ to push it back
                var streamedDstIndex = streamer.streamedTileCount++;
                // This is a swap rather than an overwrite, so the tile that was at the boundary
                // stays in the unloaded tail and the array remains a permutation.
                streamer.streamedTileIndices[randIndice] = streamer.streamedTileIndices[streamedDstIndex];
                streamer.streamedTileIndices[streamedDstIndex] = tileIndex;

                var xy = World.GetTileXY(streamer.world, tileIndex);
                // The global streamer receives the tile by its grid coordinates, narrowed to
                // short.
                ClusterInstancingProceduralDensityMapStreamer.AddLoadedDensity((short)xy.x, (short)xy.y, 0);
            }
        }
        /// <summary>
        /// Unloads up to askStreamingCount random loaded tiles and stops when none remain. The
        /// picked entry is swapped with the last loaded one and the count shrinks. Example: with
        /// [0,3,2,1] and count 2, picking slot 0 gives [3,0,2,1] and count 1, and tile 0 is
        /// removed.
        /// </summary>
        public static void PopRandomTiles(ref ClusterInstancingProceduralDensityMapStreamerSample streamer, uint askStreamingCount)
        {
            if (streamer.streamedTileIndices == null || askStreamingCount <= 0)
            {
                return;
            }
            for (var i = 0U; i < askStreamingCount; ++i)
            {
                if (streamer.streamedTileCount == 0)
                {
                    return;
                }
                var randIndice = (uint)UnityEngine.Random.Range(0, (int)streamer.streamedTileCount);
                // pick up 
                var tileIndex = streamer.streamedTileIndices[randIndice];
                // Prefix decrement: the last loaded slot is streamedTileCount-1, and it becomes
                // the first unloaded slot.
                var streamedDstIndex = --streamer.streamedTileCount;
                streamer.streamedTileIndices[randIndice] = streamer.streamedTileIndices[streamedDstIndex];
                streamer.streamedTileIndices[streamedDstIndex] = tileIndex;

                var xy = World.GetTileXY(streamer.world, tileIndex);
                ClusterInstancingProceduralDensityMapStreamer.RemoveLoadedDensity((short)xy.x, (short)xy.y, 0);
            }
        }
        /// <summary>
        /// Removes every loaded tile from the global density streamer but leaves streamedTileCount
        /// and the index order as they are; DisposeWorldStreamer zeroes the count afterwards. world
        /// must still be valid, because GetTileXY reads tileCount.
        /// </summary>
        public static void Reset(ref ClusterInstancingProceduralDensityMapStreamerSample streamer)
        {
            if (streamer.streamedTileIndices == null)
            {
                return;
            }

            for (var i = 0U; i < streamer.streamedTileCount; ++i)
            {
                var tileIndex = streamer.streamedTileIndices[i];
                var xy = World.GetTileXY(streamer.world, tileIndex);
                ClusterInstancingProceduralDensityMapStreamer.RemoveLoadedDensity((short)xy.x, (short)xy.y, 0);
            }
        }
        /// <summary>
        /// Every delegate is a static method that receives the registered ITileStreamer and casts
        /// it back to this type, so the callback works only with instances of this class.
        /// </summary>
        public ClusterInstancingProceduralDensityMapStreamer.TileStreamerCallback GetCallback()
        {
            return new ClusterInstancingProceduralDensityMapStreamer.TileStreamerCallback
            {
                bindGlobals = BindGlobals,
                bindLocals = BindLocals,
                getTileBounds = GetTileBounds,
                getTileWorldCenterPos = GetTileWorldCenterPos,
                isTileLoaded = IsTileLoaded,
            };
        }
        /// <summary>
        /// Binds the inputs shared by all tiles: height and normal maps, max height, row count and
        /// the UV size of one tile. Returns false when the streamer is null, leaving the kernel
        /// unbound.
        /// </summary>
        private static bool BindGlobals(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel)
        {
            var sampleStreamer = (ClusterInstancingProceduralDensityMapStreamerSample)streamer;
            if (sampleStreamer == null)
            {
                return false;
            }

            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.WorldHeightMapProperty, sampleStreamer.heightMap);
            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.WorldNormalMapProperty, sampleStreamer.normalMap);
            cmdBuffer.SetComputeFloatParam(kernel.ComputeShader, Uniforms.WorldMaxHeightProperty, sampleStreamer.world.maxHeight);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.TileRowCountProperty, (int)sampleStreamer.world.tileCount.x);
            // The world width cancels out, leaving 1/tileCount: tileCount (4,2) gives (0.25,0.5).
            float2 tileUvSize = (sampleStreamer.world.extentsXZ * 2) / math.float2(sampleStreamer.world.tileCount) / (sampleStreamer.world.extentsXZ * 2);
            cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.TileUvSizeProperty, (Vector2)tileUvSize);

            return true;
        }
        /// <summary>
        /// Binds the per-tile inputs: the row-major tile index and a density texture.
        /// </summary>
        private static void BindLocals(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel,
            in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
        {
            var sampleStreamer = (ClusterInstancingProceduralDensityMapStreamerSample)streamer;
            var tileIndex = World.GetTileIndex(sampleStreamer.world, (uint)key.tileX, (uint)key.tileY);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.TileIndexProperty, (int)tileIndex);
            // White is used when no maps are set or the chosen entry is null. The choice draws on
            // UnityEngine.Random, so rebinding the same tile can pick another map, and the
            // sequence depends on whatever last seeded Random.
            Texture2D randomMap = Texture2D.whiteTexture;
            if (sampleStreamer.randomDensityMaps != null && sampleStreamer.randomDensityMaps.Length > 0)
            {
                int randomIndex = UnityEngine.Random.Range(0, sampleStreamer.randomDensityMaps.Length);
                randomMap = sampleStreamer.randomDensityMaps[randomIndex] != null ? sampleStreamer.randomDensityMaps[randomIndex] : randomMap;
            }
            kernel.SetComputeTextureParam(cmdBuffer, Uniforms.TileDensityMapProperty, randomMap);
        }
        private static Bounds GetTileBounds(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
        {
            var sampleStreamer = (ClusterInstancingProceduralDensityMapStreamerSample)streamer;
            return World.GetTileBounds(sampleStreamer.world, (uint)key.tileX, (uint)key.tileY);
        }
        /// <summary>
        /// Center of the tile bounds, so y is always maxHeight/2 rather than the terrain height.
        /// </summary>
        private static float3 GetTileWorldCenterPos(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
        {
            var sampleStreamer = (ClusterInstancingProceduralDensityMapStreamerSample)streamer;
            float3 center = World.GetTileBounds(sampleStreamer.world, (uint)key.tileX, (uint)key.tileY).center;
            return center;
        }
        /// <summary>
        /// Linear scan of the loaded prefix, so the cost grows with the number of loaded tiles;
        /// tiles in the unloaded tail are never matched.
        /// </summary>
        private static bool IsTileLoaded(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
        {
            var sampleStreamer = (ClusterInstancingProceduralDensityMapStreamerSample)streamer;
            var tileIndex = World.GetTileIndex(sampleStreamer.world, (uint)key.tileX, (uint)key.tileY);
            var hasMap = false;
            for (var i = 0U; i < sampleStreamer.streamedTileCount; ++i)
            {
                if (sampleStreamer.streamedTileIndices[i] == tileIndex)
                {
                    hasMap = true;
                    break;
                }
            }
            return hasMap;
        }
    }
}
