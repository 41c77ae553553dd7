/*
 * Stateless math and lookup helpers for the terrain quadtree and tile UVs. Quadtree nodes are
 * numbered in one flat array: every node of LOD 0 first, in row-major order, then LOD 1, each
 * level having half the side of the previous one. GetAbsoluteIndex turns (x, y, LOD) into that
 * flat index and GetTileXYAndLOD reverses it. The world-position helpers find the terrain loader
 * through the singleton and map a world XZ position to a tile and a UV within it. RunTask and
 * ForceRebuildRVT wrap threading and RVT rebuild requests.
 */
using System.Threading.Tasks;
using Unity.Mathematics;
using UnityEngine;
using static Unity.Mathematics.math;
using float2 = Unity.Mathematics.float2;
using System;
using Drasario.Common;

namespace Drasario.Terrain
{
    /// <summary>
    /// This class will contain helpers that will 
    /// help computations on the heightmap / RVT 
    /// </summary>
    public class TerrainHelpers
    {
        /// <summary>
        /// Number of LOD levels needed to halve the larger side down to one tile. Example: 5x3
        /// tiles gives log2(5) = 2.32, ceiled to 3, so 4 LODs; a single tile gives 1.
        /// </summary>
        public static int GetTerrainLODCount(int widthInTiles, int HeightInTiles)
        {
            return 1 + Mathf.CeilToInt(Mathf.Log(Mathf.Max(widthInTiles, HeightInTiles), 2f));
        }

        /// <summary>
        /// Smallest power of two covering the larger side; 5x3 tiles gives 8.
        /// </summary>
        public static int GetEncompassingPowOf2SideSize(int widthInTiles, int HeightInTiles)
        {
            return math.ceilpow2(math.max(widthInTiles, HeightInTiles));
        }

        public static int GetAbsoluteQuadTreeNodeIndex(int quadTreeTileX, int quadTreeTileY, int tileLOD, uint lod0SideSize)
        {
            return GetAbsoluteIndex(quadTreeTileX, quadTreeTileY, tileLOD, lod0SideSize);
        }

        /// <summary>
        /// Adds the node counts of every finer LOD, then the row-major offset within this LOD.
        /// Example: LOD0 side 8, LOD 1, x = 2, y = 3 gives 64 + 2 + 3*4 = 78.
        /// </summary>
        public static int GetAbsoluteIndex(int quadTreeTileX, int quadTreeTileY, int LODLevel, uint lod0SideSize)
        {
            int absoluteIndex = 0;
            for (int i = 0; i < LODLevel; i++)
            {
                absoluteIndex += (int)((lod0SideSize >> i) * (lod0SideSize >> i));
            }

            absoluteIndex += (int)(quadTreeTileX + quadTreeTileY * (lod0SideSize >> LODLevel));
            return absoluteIndex;
        }


        /// <summary>
        /// Same level prefix as above, for a caller that already has a flat index within the level.
        /// </summary>
        public static int GetAbsoluteIndex(int indexInLODLevel, int LODLevel, int lod0SideSize)
        {
            int absoluteIndex = 0;
            for (int i = 0; i < LODLevel; i++)
            {
                absoluteIndex += ((lod0SideSize >> i) * (lod0SideSize >> i));
            }

            absoluteIndex += indexInLODLevel;
            return absoluteIndex;
        }


        /// <summary>
        /// Inverse of GetAbsoluteIndex: walks level by level until the running node count passes
        /// the index. Example: 78 with side 8 stops at LOD 1 (64 + 16 = 80 &gt; 78), leaves 14 in a
        /// side of 4, so x = 2, y = 3. The index must lie inside the tree's total node count.
        /// </summary>
        public static void GetTileXYAndLOD(int absoluteNodeIndex, uint lod0SideSize, out int x, out int y, out int lodLevel)
        {
            int accumulation = 0;
            int grandParentLODLevel = 0;

            while (true)
            {
                int currentLODSize = (int)((lod0SideSize >> grandParentLODLevel) * (lod0SideSize >> grandParentLODLevel));
                if (accumulation + currentLODSize > absoluteNodeIndex)
                {
                    break;
                }
                grandParentLODLevel++;
                accumulation += currentLODSize;
            }

            //Because we start from level 0 to X, we should take the remaining nodeIndex and divide it
            //by the grandParentLodLevel SquareSideSize to get the current LOD Level XY
            uint LODSideSizeWidthHeight = lod0SideSize >> grandParentLODLevel;
            int nodeIndexInLOD = absoluteNodeIndex - accumulation;

            x = (int)(nodeIndexInLOD % LODSideSizeWidthHeight);
            y = (int)(nodeIndexInLOD / LODSideSizeWidthHeight);
            lodLevel = grandParentLODLevel;
        }

        /// <summary>
        /// Rounds n up to the next multiple: (10, 16) gives 16 * (25 / 16) = 16, and (32, 16) stays
        /// 32. Expects a positive multiple.
        /// </summary>
        public static int GetMultipleUp(int n, int multiple) //10, 16
        {
            return multiple * ((n + multiple - 1) / multiple);
        }



        /// <summary>
        /// Threaded branch: exceptions are caught and logged inside the task, so awaiting it does
        /// not throw. Otherwise the action runs on the calling thread before this method returns,
        /// without the logging wrapper.
        /// </summary>
        public static async Task RunTask(Action whatToRun, bool onAThread = true)
        {
            if (onAThread)
            {
                await Task.Run(() =>
                {
                    try
                    {
                        whatToRun.Invoke();
                    }
                    catch (Exception ex)
                    {
                        IDrasarioLogger.LogError<TerrainTags>("Error in a thread", ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    }
                    return;
                });
            }
            else
            {
                new Task(whatToRun).RunSynchronously();
            }
        }

        public static void ForceRebuildRVT()
        {
            // Only the loader found at the world origin is considered; each of its per-view RVTs
            // is asked to rebuild every virtual page.
            var allTerrain = TrueSingleton<TerrainLoaderSingleton>.Instance?.GetTerrainLoaderByPosition(Vector3.zero);

            var views = allTerrain?.GetViewAllRVTs();
            if (views != null)
            {
                foreach (var viewRvt in views)
                {
                    viewRvt.Value._rvt?.ForceRebuildVirtualPages();
                }
            }
        }

        /// <summary>
        /// Uses world X and Z. Example: offset (0, 0), 64 m tiles, position x = 100, z = 30 gives
        /// (1.5625, 0.469), so tile (1, 0) and UV (0.5625, 0.469). Texel-centered mode remaps 0..1
        /// to the centers of the first and last texels, 0.5/N to (N - 0.5)/N. Returns false, with
        /// zeroed outputs, when no loader covers the position.
        /// </summary>
        public static bool GetTileAndUVInTileFromWorldPosition(in Vector3 worldPosition, in bool texelCenteredUV, out Vector2Int tileQuadTreeXY, out Vector2 uvInTile)
        {
            tileQuadTreeXY = Vector2Int.zero;
            uvInTile = Vector2.zero;
            TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance?.GetTerrainLoaderByPosition(worldPosition);
            if (terrainLoader != null)
            {
                float2 normalizedTilePos = (new float2(worldPosition.x, worldPosition.z) - (float2)terrainLoader.TerrainBigFile.TerrainWorldOffset)
                    / terrainLoader.TerrainBigFile.TileSizeInMeters;

                tileQuadTreeXY = Vector2Int.FloorToInt(normalizedTilePos);

                float2 inTileUV = frac(normalizedTilePos);

                if (texelCenteredUV)
                {
                    float textureSideSize = terrainLoader.TerrainBigFile.TextureSideSize;
                    float texelRatio = 1.0f / textureSideSize;

                    uvInTile = inTileUV * ((textureSideSize - 1) * texelRatio) + 0.5f * texelRatio;
                }
                else
                {
                    uvInTile = inTileUV;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// UV is measured from the given LOD0 tile's bottom-left corner and is not clamped, so a
        /// position outside that tile gives values below 0 or above 1.
        /// </summary>
        public static bool GetUVInTileFromWorldPosition(in Vector3 worldPosition, in Vector2Int lod0TileQuadTreeXY, out Vector2 uvInTile)
        {
            uvInTile = Vector2.zero;
            TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance?.GetTerrainLoaderByPosition(worldPosition);
            if (terrainLoader != null)
            {
                float2 position2D = new float2(worldPosition.x, worldPosition.z);
                float2 tileLOD0BottomLeftPosition = TerrainBigFileHelper.ComputeTileBottomLeftWorldPosition(terrainLoader.TerrainBigFile, 0, lod0TileQuadTreeXY).xz;

                uvInTile = ((Vector2)(position2D - tileLOD0BottomLeftPosition)) / terrainLoader.TerrainBigFile.TileSizeInMeters;
                return true;
            }
            return false;
        }

    }
}
