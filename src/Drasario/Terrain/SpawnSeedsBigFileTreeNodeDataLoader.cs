/*
 * Loads a terrain quadtree node's cooked spawn seeds and hands them to the world spawner, tagged
 * with the node's index. On unload it withdraws them and clears one byte of the node's flags in
 * the terrain loader's CPU array and in its GPU copy. Load and unload both do nothing when no
 * world spawner is reachable.
 */
using System;
using System.Threading.Tasks;
using Drasario.Streaming.BigFile;

namespace Drasario.Terrain
{
    public class SpawnSeedsBigFileTreeNodeDataLoader : IBigFileTreeNodeDataLoader
    {
        public TerrainBigFileQuadTreeNode TerrainBigFileQuadTreeNode => Owner as TerrainBigFileQuadTreeNode;

        public TerrainBigFile TerrainBigFile => TerrainBigFileQuadTreeNode.Owner as TerrainBigFile;

        public bool HasData => TerrainBigFileQuadTreeNode.SpawnSeedsData != null;

        public SpawnSeedsBigFileTreeNodeDataLoader(IBigFileTreeNode owner) : base(owner)
        {
            LoadState = DataLoadState.DataUnloaded;
        }

        public override async Task Load()
        {
            TerrainLoader terrainLoader = TerrainBigFile?.TerrainLoader;
            WorldSpawner worldSpawner = terrainLoader?.WorldSpawner;

            // Without a world spawner the load is skipped entirely and the state stays unloaded.
            if (worldSpawner != null && LoadState == DataLoadState.DataUnloaded)
            {
                BeginLoad();

                var loadCancellationToken = CancellationTokenSource.Token;

                var spawnSeedsData = TerrainBigFileQuadTreeNode.SpawnSeedsData;
                if (spawnSeedsData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    await spawnSeedsData.LoadCookedData(loadCancellationToken);
                }

                if (!loadCancellationToken.IsCancellationRequested)
                {
                    // Reached even when the node has no seed data, so spawnSeedsData may be
                    // null at this point.
                    if (spawnSeedsData?.SpawnSeedsData != null)
                    {
                        worldSpawner.Spawn(spawnSeedsData.SpawnSeedsData, TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);
                    }
                }
                else
                {
                    // Unload here sees a loading state, so it releases anything only while the
                    // whole terrain is unloading; CancelLoad then marks the load cancelled.
                    await Unload();
                    CancelLoad();
                    return;
                }

                // Reached both after spawning and when there was no seed data to spawn; either way
                // the state ends as loaded.
                EndLoad();
            }
        }

        public override async Task Unload()
        {
            TerrainLoader terrainLoader = TerrainBigFile?.TerrainLoader;
            if (terrainLoader == null || terrainLoader.WorldSpawner == null)
            {
                return;
            }

            // Loaded nodes are always eligible; loading ones are eligible only while the whole
            // terrain unloads.
            var unload = LoadState == DataLoadState.DataLoaded;
            if (terrainLoader.IsTerrainUnloading)
            {
                unload |= LoadState == DataLoadState.DataLoading;
            }

            if (unload)
            {
                var worldSpawner = terrainLoader.WorldSpawner;

                BeginUnload();

                var spawnSeedsData = TerrainBigFileQuadTreeNode.SpawnSeedsData;
                if (spawnSeedsData != null)
                {
                    if (spawnSeedsData.SpawnSeedsData != null)
                    {
                        // Unspawn runs before UnLoadCookedData because it needs the same seed data
                        // and node index that Spawn received.
                        worldSpawner.Unspawn(spawnSeedsData.SpawnSeedsData, TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);
                    }

                    spawnSeedsData.UnLoadCookedData();

                    if (TerrainBigFile?.TerrainLoader?.QuadTreeCPUData != null)
                    {
                        // Clears bits 16 to 23 of the flags (mask 0x00FF0000) and keeps the rest,
                        // so 0x00AB0003 becomes 0x00000003; only this entry is then uploaded.
                        TerrainBigFile.TerrainLoader.QuadTreeCPUData[TerrainBigFileQuadTreeNode.NodeAbsoluteIndex].flags &= ~(0x000000ff << 16);
                        TerrainBigFile.TerrainLoader.QuadTreeCPUWriteGPUReadNodesData.SetData(TerrainBigFile.TerrainLoader.QuadTreeCPUData, TerrainBigFileQuadTreeNode.NodeAbsoluteIndex, TerrainBigFileQuadTreeNode.NodeAbsoluteIndex, 1);
                    }
                }

                EndUnload();
            }
        }
    }
}
