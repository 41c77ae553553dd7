/*
 * Checks how a terrain quad-tree node finishes a GPU data load and how the terrain loader releases
 * a big file. Each test builds its objects directly, sets private fields by name through
 * SceneFile.Set, then drives one load or one Update.
 */
using Drasario.Player;
using Drasario.Streaming.BigFile;
using Drasario.Terrain;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Terrain
{
    public class GPUDataBigFileTreeNodeDataLoaderTests
    {
        [Fact]
        public void ACancelledLoadReleasesTheNodeAndClearsItsLoadingFlag()
        {
            var terrainLoader = new GameObject("Terrain").AddComponent<TerrainLoader>();
            // One node slot and a structured buffer of one 64-byte element give node index 0 a
            // place to record its loading flag.
            SceneFile.Set(terrainLoader, ("_quadTreeCPUData", new TerrainLoader.QuadTreeCPUWriteGPUReadNodeGPUData[1]),
                ("_quadTreeCPUWriteGPUReadNodesData", new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 64)));
            var bigFile = ScriptableObject.CreateInstance<TerrainBigFile>();
            bigFile.TerrainLoader = terrainLoader;
            var node = new TerrainBigFileQuadTreeNode();
            node.SetOwner(bigFile);
            SceneFile.Set(node, ("_nodeAbsoluteIndex", 0));

            // No height to build the normal map from: the node misses a texture and its load is cancelled.
            node.GpuDataLoader.Load().Wait();

            Assert.Equal(IBigFileTreeNodeDataLoader.DataLoadState.DataUnloaded, node.GpuDataLoader.LoadState);
            // The NodeLoading bit raised during the load must be cleared once the load is
            // cancelled.
            Assert.Equal(0, terrainLoader.QuadTreeCPUData[0].flags & (int)TerrainLoader.QuadTreeNodeFlag.NodeLoading);
        }

        [Fact]
        public void ALoadWithoutATerrainLoaderEndsWithoutValidation()
        {
            var node = new TerrainBigFileQuadTreeNode();
            // The owner's TerrainLoader is left unset, so the load has nothing to validate
            // against, yet it still reaches DataLoaded.
            node.SetOwner(ScriptableObject.CreateInstance<TerrainBigFile>());

            node.GpuDataLoader.Load().Wait();

            Assert.Equal(IBigFileTreeNodeDataLoader.DataLoadState.DataLoaded, node.GpuDataLoader.LoadState);
        }

        [Fact]
        public void ClearingTheBigFileOfALoadedTerrainReleasesIt()
        {
            var terrainLoader = new GameObject("Terrain").AddComponent<TerrainLoader>();
            SceneFile.Set(terrainLoader, ("_prevBigFile", ScriptableObject.CreateInstance<TerrainBigFile>()),
                ("_frameAdditionalCmdBuffer", new UnityEngine.Rendering.CommandBuffer()));

            // Update is non-public, so it is called through reflection. A previous big file with
            // no current one is the cleared state it must release.
            typeof(TerrainLoader).GetMethod("Update", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(terrainLoader, null);

            Assert.Null(terrainLoader.FrameAdditionalCmdBuffer);
        }
    }
}
