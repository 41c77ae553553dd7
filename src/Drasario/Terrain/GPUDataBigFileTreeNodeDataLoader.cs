/*
 * Streams one terrain quadtree node's GPU layers in and out: albedo, height, normal, splat,
 * density and MRAO textures, plus three decal sets. It mirrors the node's state into the terrain
 * loader's per-node CPU array, which is uploaded entry by entry into a GPU buffer. Load starts
 * every present layer at once and waits for height before loading or building normals. It then
 * registers ValidateLoading with the loader's NodesGPULoadingsToValidate, and that method
 * publishes texture indices and the height range and ends the load. UnloadImmediate releases the
 * layers and resets the node's entry. The Loading and Loaded flag bits in that entry record which
 * phase the node is in.
 */
using System;
using System.Threading.Tasks;
using Drasario.Streaming.BigFile;
using UnityEngine;

namespace Drasario.Terrain
{
    public class GPUDataBigFileTreeNodeDataLoader : IBigFileTreeNodeDataLoader
    {
        public TerrainBigFileQuadTreeNode TerrainBigFileQuadTreeNode => Owner as TerrainBigFileQuadTreeNode;

        public TerrainBigFile TerrainBigFile => TerrainBigFileQuadTreeNode.Owner as TerrainBigFile;

        /// <summary>
        /// Only height is tested, so a node that has other layers but no height reports no data.
        /// </summary>
        public bool HasData => TerrainBigFileQuadTreeNode.HeightData != null;

        public GPUDataBigFileTreeNodeDataLoader(IBigFileTreeNode owner) : base(owner)
        {
            LoadState = DataLoadState.DataUnloaded;
        }

        /// <summary>
        /// Does nothing unless the state is NotLoaded, so repeated calls while loading or loaded
        /// are ignored. Without a terrain loader the node's entry is left alone and the load ends
        /// without validation further down.
        /// </summary>
        public override async Task Load()
        {
            TerrainLoader terrainLoader = TerrainBigFile?.TerrainLoader;

            if (LoadState == DataLoadState.DataUnloaded)
            {
                BeginLoad();

                terrainLoader?.NodeLoading(TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);

                var loadCancellationToken = CancellationTokenSource.Token;
                var nodeIndex = TerrainBigFileQuadTreeNode.NodeAbsoluteIndex;
                if (terrainLoader != null)
                {
                    // Sets the loading bit in the CPU copy and uploads just that entry: SetData
                    // copies one element from array index nodeIndex to buffer index nodeIndex, so
                    // other nodes' entries on the GPU are untouched.
                    terrainLoader.QuadTreeCPUData[nodeIndex].flags |= (int)TerrainLoader.QuadTreeNodeFlag.NodeLoading;
                    terrainLoader.QuadTreeCPUWriteGPUReadNodesData.SetData(terrainLoader.QuadTreeCPUData, nodeIndex, nodeIndex, 1);
                }

                // Each layer below is started without being awaited, so all reads run
                // concurrently. A layer that is absent, or skipped because cancellation already
                // arrived, stays as a completed task, so the later WhenAll needs no null checks.
                Task albedoTask = Task.CompletedTask;
                var albedoData = TerrainBigFileQuadTreeNode.AlbedoData;
                if (albedoData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    albedoTask = albedoData.LoadAndApplyCookedData(loadCancellationToken);
                }

                Task heightTask = Task.CompletedTask;
                var heightData = TerrainBigFileQuadTreeNode.HeightData;
                if (heightData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    heightTask = heightData.LoadAndApplyCookedData(loadCancellationToken);
                }

                Task splatTask = Task.CompletedTask;
                var splatData = TerrainBigFileQuadTreeNode.SplatData;
                if (splatData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    splatTask = splatData.LoadAndApplyCookedData(loadCancellationToken);
                }

                Task densityTask = Task.CompletedTask;
                var densityData = TerrainBigFileQuadTreeNode.DensityData;
                if (densityData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    densityTask = densityData.LoadAndApplyCookedData(loadCancellationToken);
                }

                Task mraoTask = Task.CompletedTask;
                var mraoData = TerrainBigFileQuadTreeNode.MRAOData;
                if (mraoData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    mraoTask = mraoData.LoadAndApplyCookedData(loadCancellationToken);
                }

                // Decal sets are only loaded, not applied, and are not part of the GPU residency
                // check below.
                Task splineDecalsTask = Task.CompletedTask;
                var splineDecalsData = TerrainBigFileQuadTreeNode.SplineDecalsData;
                if (splineDecalsData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    splineDecalsTask = splineDecalsData.LoadCookedData(loadCancellationToken);
                }

                Task meshDecalsTask = Task.CompletedTask;
                var meshDecalsData = TerrainBigFileQuadTreeNode.MeshDecalsData;
                if (meshDecalsData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    meshDecalsTask = meshDecalsData.LoadCookedData(loadCancellationToken);
                }

                Task quadDecalsTask = Task.CompletedTask;
                var quadDecalsData = TerrainBigFileQuadTreeNode.QuadDecalsData;
                if (quadDecalsData != null && !loadCancellationToken.IsCancellationRequested)
                {
                    quadDecalsTask = quadDecalsData.LoadCookedData(loadCancellationToken);
                }

                // Height must finish first because the GPU normal build below reads heightData.
                await heightTask;

                Task normalTask = Task.CompletedTask;
                var normalData = TerrainBigFileQuadTreeNode.NormalData;
                // If cancellation is already requested, normalTask stays completed and no normal
                // layer is created.
                if (!loadCancellationToken.IsCancellationRequested)
                {
                    // Cooked normals are used only when present and not marked GeneratedOnGPU.
                    // Otherwise a normal layer is created if missing and stored on the node so
                    // that validation and unload see it. It is then built from the height data on
                    // the loader's frame command buffer.
                    if (normalData != null && !normalData.GeneratedOnGPU)
                    {
                        normalTask = normalData.LoadAndApplyCookedData(loadCancellationToken);
                    }
                    else
                    {
                        if (normalData == null)
                        {
                            normalData = new TerrainNormalTextureBigFileData(Owner);
                            TerrainBigFileQuadTreeNode.NormalData = normalData;
                        }
                        normalTask = normalData.BuildNormalMapOnGpuAtRuntime(terrainLoader, heightData, terrainLoader?.FrameAdditionalCmdBuffer, loadCancellationToken);
                    }
                }

                // heightTask is left out because it was already awaited above.
                await Task.WhenAll(albedoTask, normalTask, splatTask, densityTask, mraoTask, splineDecalsTask, meshDecalsTask, quadDecalsTask);

                // If any texture layer is present but not resident on the GPU, the load requests
                // cancellation through TriggerPendingLoadingCancellation. Decal sets are not
                // checked.
                if ((albedoData != null && !albedoData.IsLoadedToGPU()) ||
                    (heightData != null && !heightData.IsLoadedToGPU()) ||
                    (normalData != null && !normalData.IsLoadedToGPU()) ||
                    (splatData != null && !splatData.IsLoadedToGPU()) ||
                    (densityData != null && !densityData.IsLoadedToGPU()) ||
                    (mraoData != null && !mraoData.IsLoadedToGPU()))
                {
                    TriggerPendingLoadingCancellation();
                }

                if (terrainLoader != null)
                {
                    terrainLoader.NodeNoMoreLoading(TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);
                    // On success the state deliberately stays loading: the node is queued under
                    // its index with ValidateLoading, which later publishes the data and calls
                    // EndLoad.
                    if (!loadCancellationToken.IsCancellationRequested)
                    {
                        terrainLoader.NodesGPULoadingsToValidate.Add(TerrainBigFileQuadTreeNode.NodeAbsoluteIndex, ValidateLoading);
                        return;
                    }
                    else
                    {
                        // Unload runs while the state is still loading with cancellation
                        // requested, a case UnloadImmediate accepts. Partial layers are therefore
                        // released and the entry reset before CancelLoad marks the load cancelled.
                        await Unload();
                        CancelLoad();
                    }
                }
                else
                {
                    EndLoad();
                }
            }
        }

        /// <summary>
        /// Publishes the node's final GPU description. Each absent layer gets texture index -1, and
        /// a node without height gets a range of 0 to 0. These match the values UnloadImmediate
        /// writes. When no terrain loader is reachable, nothing happens and the state stays
        /// loading.
        /// </summary>
        public void ValidateLoading()
        {
            TerrainLoader terrainLoader = TerrainBigFile?.TerrainLoader;

            if (terrainLoader != null)
            {
                var nodeIndex = TerrainBigFileQuadTreeNode.NodeAbsoluteIndex;
                terrainLoader.QuadTreeCPUData[nodeIndex].albedoTextureIndex = TerrainBigFileQuadTreeNode.AlbedoData != null ? TerrainBigFileQuadTreeNode.AlbedoData.IndexInTextureArray : -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].normalTextureIndex = TerrainBigFileQuadTreeNode.NormalData != null ? TerrainBigFileQuadTreeNode.NormalData.IndexInTextureArray : -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].heightTextureIndex = TerrainBigFileQuadTreeNode.HeightData != null ? TerrainBigFileQuadTreeNode.HeightData.IndexInTextureArray : -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].splatTextureIndex = TerrainBigFileQuadTreeNode.SplatData != null ? TerrainBigFileQuadTreeNode.SplatData.IndexInTextureArray : -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].densityTextureIndex = TerrainBigFileQuadTreeNode.DensityData != null ? TerrainBigFileQuadTreeNode.DensityData.IndexInTextureArray : -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].MRAOTextureIndex = TerrainBigFileQuadTreeNode.MRAOData != null ? TerrainBigFileQuadTreeNode.MRAOData.IndexInTextureArray : -1;
                // MinMaxHeight holds the minimum at index 0 and the maximum at index 1.
                terrainLoader.QuadTreeCPUData[nodeIndex].minHeight = TerrainBigFileQuadTreeNode.HeightData != null ? TerrainBigFileQuadTreeNode.HeightData.MinMaxHeight[0] : 0f;
                terrainLoader.QuadTreeCPUData[nodeIndex].maxHeight = TerrainBigFileQuadTreeNode.HeightData != null ? TerrainBigFileQuadTreeNode.HeightData.MinMaxHeight[1] : 0f;

                // Loading is cleared and Loaded is set in the CPU entry before the single-entry
                // upload, so both changes reach the GPU together.
                terrainLoader.QuadTreeCPUData[nodeIndex].flags &= ~(int)TerrainLoader.QuadTreeNodeFlag.NodeLoading;
                terrainLoader.QuadTreeCPUData[nodeIndex].flags |= (int)TerrainLoader.QuadTreeNodeFlag.NodeLoaded;
                terrainLoader.QuadTreeCPUWriteGPUReadNodesData.SetData(terrainLoader.QuadTreeCPUData, nodeIndex, nodeIndex, 1);

                terrainLoader.NodeLoaded(TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);

                EndLoad();
            }

        }

        /// <summary>
        /// The method has no await, so it runs UnloadImmediate synchronously and returns an already
        /// completed task.
        /// </summary>
        public override async Task Unload()
        {
            UnloadImmediate();
        }

        public void UnloadImmediate()
        {
            TerrainLoader terrainLoader = TerrainBigFile?.TerrainLoader;
            // Without a terrain loader nothing is released and the state is left as it is.
            if (terrainLoader == null)
            {
                return;
            }

            // Normally only loaded nodes are released; when the whole terrain is unloading, or the
            // load was cancelled, nodes still loading are torn down as well.
            bool unload = LoadState == DataLoadState.DataLoaded;
            if (terrainLoader.IsTerrainUnloading || (LoadState == DataLoadState.DataLoading && CancellationTokenSource.IsCancellationRequested))
            {
                unload |= LoadState == DataLoadState.DataLoading;
            }

            if (unload)
            {
                // Only a node that reached Loaded is reported to NodeNoMoreLoaded; NodeLoaded is
                // called only in ValidateLoading, so a node torn down mid-load was never reported
                // as loaded.
                if (LoadState == DataLoadState.DataLoaded)
                {
                    terrainLoader.NodeNoMoreLoaded(TerrainBigFileQuadTreeNode.NodeAbsoluteIndex);
                }

                BeginUnload();

                // Every present layer is released, decals included, whether or not its own load
                // finished.
                if (TerrainBigFileQuadTreeNode.AlbedoData != null)
                {
                    TerrainBigFileQuadTreeNode.AlbedoData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.NormalData != null)
                {
                    TerrainBigFileQuadTreeNode.NormalData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.HeightData != null)
                {
                    TerrainBigFileQuadTreeNode.HeightData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.SplatData != null)
                {
                    TerrainBigFileQuadTreeNode.SplatData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.DensityData != null)
                {
                    TerrainBigFileQuadTreeNode.DensityData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.MRAOData != null)
                {
                    TerrainBigFileQuadTreeNode.MRAOData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.SplineDecalsData != null)
                {
                    TerrainBigFileQuadTreeNode.SplineDecalsData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.MeshDecalsData != null)
                {
                    TerrainBigFileQuadTreeNode.MeshDecalsData.UnLoadCookedData();
                }

                if (TerrainBigFileQuadTreeNode.QuadDecalsData != null)
                {
                    TerrainBigFileQuadTreeNode.QuadDecalsData.UnLoadCookedData();
                }

                // Resets the entry to the same empty values ValidateLoading uses for absent
                // layers, clears both phase bits, and uploads only this entry.
                var nodeIndex = TerrainBigFileQuadTreeNode.NodeAbsoluteIndex;
                terrainLoader.QuadTreeCPUData[nodeIndex].albedoTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].normalTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].heightTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].splatTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].densityTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].MRAOTextureIndex = -1;
                terrainLoader.QuadTreeCPUData[nodeIndex].minHeight = 0f;
                terrainLoader.QuadTreeCPUData[nodeIndex].maxHeight = 0f;

                terrainLoader.QuadTreeCPUData[nodeIndex].flags &= ~(int)TerrainLoader.QuadTreeNodeFlag.NodeLoading;
                terrainLoader.QuadTreeCPUData[nodeIndex].flags &= ~(int)TerrainLoader.QuadTreeNodeFlag.NodeLoaded;
                terrainLoader.QuadTreeCPUWriteGPUReadNodesData.SetData(terrainLoader.QuadTreeCPUData, nodeIndex, nodeIndex, 1);

                EndUnload();
            }
        }
    }
}
