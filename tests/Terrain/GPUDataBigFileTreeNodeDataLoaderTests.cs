using System.Reflection;
using Drasario.Streaming.BigFile;
using Drasario.Terrain;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Terrain
{
    public class GPUDataBigFileTreeNodeDataLoaderTests
    {
        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        [Fact]
        public void ACancelledLoadReleasesTheNodeAndClearsItsLoadingFlag()
        {
            var terrainLoader = new GameObject("Terrain").AddComponent<TerrainLoader>();
            Set(terrainLoader, "_quadTreeCPUData", new TerrainLoader.QuadTreeCPUWriteGPUReadNodeGPUData[1]);
            Set(terrainLoader, "_quadTreeCPUWriteGPUReadNodesData", new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, 64));
            var bigFile = ScriptableObject.CreateInstance<TerrainBigFile>();
            bigFile.TerrainLoader = terrainLoader;
            var node = new TerrainBigFileQuadTreeNode();
            node.SetOwner(bigFile);
            Set(node, "_nodeAbsoluteIndex", 0);

            // No height to build the normal map from: the node misses a texture and its load is cancelled.
            node.GpuDataLoader.Load().Wait();

            Assert.Equal(IBigFileTreeNodeDataLoader.DataLoadState.DataUnloaded, node.GpuDataLoader.LoadState);
            Assert.Equal(0, terrainLoader.QuadTreeCPUData[0].flags & (int)TerrainLoader.QuadTreeNodeFlag.NodeLoading);
        }
    }
}
