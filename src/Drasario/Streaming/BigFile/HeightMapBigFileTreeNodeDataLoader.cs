/*
 * Streams one terrain quad-tree node's heightmap into CPU memory as a float array. Load asks the
 * node's height data for its cooked texture, copies that texture's first mip into a persistent
 * native array, and then releases the cooked result. Unload frees the native arrays.
 * BeginLoad/EndLoad and BeginUnload/EndUnload bracket the work, and LoadState gates both, so a
 * second Load or Unload in the wrong state does nothing.
 */
using System;
using Drasario.Terrain;
using System.Threading.Tasks;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Streaming.BigFile
{
    public class HeightMapBigFileTreeNodeDataLoader : IBigFileTreeNodeDataLoader
    {
        Texture2D _heightMapTexture2d = null;

        NativeArray<ushort> _heightMapRaw;
        NativeArray<float> _heightMapRawF32;

        public Texture2D HeightMapTexture2d { get => _heightMapTexture2d; }
        public NativeArray<ushort> HeightMapRaw { get => _heightMapRaw; }
        public NativeArray<float> HeightMapRawF32 { get => _heightMapRawF32; }

        public TerrainBigFileQuadTreeNode TerrainBigFileQuadTreeNode { get => Owner as TerrainBigFileQuadTreeNode; }
        public TerrainBigFile TerrainBigFile { get => TerrainBigFileQuadTreeNode.Owner as TerrainBigFile; }
        public bool HasData { get => TerrainBigFileQuadTreeNode.HeightData != null; }

        public HeightMapBigFileTreeNodeDataLoader(IBigFileTreeNode owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Only runs from DataUnloaded. EndLoad is reached on both the success path and the cancel
        /// path.
        /// </summary>
        public async override Task Load()
        {
            if (LoadState == DataLoadState.DataUnloaded)
            {
                BeginLoad();

                TerrainBigFile terrainBigFile = TerrainBigFile;
                TerrainLoader terrainLoader = terrainBigFile.TerrainLoader;

                TerrainBigFileQuadTreeNode terrainLoadNode = TerrainBigFileQuadTreeNode;

                var ct = CancellationTokenSource.Token;
                // A node without height data, or a cancelled token, takes the CancelLoad path, so
                // no texture or array is created. The margin argument uses integer division, so a
                // HeightmapAdditionnalSize of 3 passes 1.
                if (HasData && ct.IsCancellationRequested == false)
                {
                    // LOAD Heightmap Terrain Layer LOD
                    var loadHeightmapCookedDataTask = terrainLoadNode.HeightData.LoadCookedData(ct, terrainBigFile.HeightmapAdditionnalSize/2);
                    await loadHeightmapCookedDataTask;
                    _heightMapTexture2d = loadHeightmapCookedDataTask.Result.Texture;

                    // The copy goes into a Persistent allocation so the data outlives the Release
                    // call below. Unload must dispose it.
                    _heightMapRawF32 = new NativeArray<float>(_heightMapTexture2d.GetPixelData<float>(0), Allocator.Persistent);
                    loadHeightmapCookedDataTask.Result.Release();
                }
                else
                    CancelLoad();
                EndLoad();
            }
        }

        /// <summary>
        /// Only acts from DataLoaded. The IsCreated checks keep Dispose from running on arrays that
        /// were never allocated, such as after a cancelled load.
        /// </summary>
        public async override Task Unload()
        {
            if (LoadState == DataLoadState.DataLoaded)
            {
                BeginUnload();
                if(_heightMapRaw.IsCreated)
                    _heightMapRaw.Dispose();
                if(_heightMapRawF32.IsCreated)
                    _heightMapRawF32.Dispose();
                EndUnload();
            }
        }
    }
}
