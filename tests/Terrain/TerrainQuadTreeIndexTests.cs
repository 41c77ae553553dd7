/*
 * Checks the terrain quad-tree index arithmetic and the node serializer. Absolute indices stack
 * the LOD levels finest first and decode back to tile and LOD. The LOD count follows the
 * power-of-two side that covers both terrain dimensions. A node written, read back and written
 * again must give identical bytes.
 */
using Drasario.Serialization;
using Drasario.Terrain;
using Xunit;

namespace Drasario.Tests.Terrain
{
    public class TerrainQuadTreeIndexTests
    {
        [Fact]
        public void NodeIndexSkipsFinerLodsAndReadsBackToTileAndLod()
        {
            // Side 8: LOD 0 holds 64 nodes, so LOD 1 tile (1,2) is 64 + 1 + 2*4.
            int index = TerrainHelpers.GetAbsoluteIndex(1, 2, 1, 8u);
            Assert.Equal(73, index);

            // Decoding must invert the encoding for the same side of 8.
            TerrainHelpers.GetTileXYAndLOD(index, 8u, out int x, out int y, out int lod);
            Assert.Equal((1, 2, 1), (x, y, lod));
        }

        [Fact]
        public void LodCountCoversTheLargerSide()
        {
            // The larger side, 5, rounds up to 8, and a side of 8 gives levels of 8, 4, 2 and 1
            // tiles: four LODs.
            Assert.Equal(4, TerrainHelpers.GetTerrainLODCount(5, 3));
            Assert.Equal(8, TerrainHelpers.GetEncompassingPowOf2SideSize(5, 3));
        }

        [Fact]
        public void AQuadTreeNodeReadsBackWhatItWrote()
        {
            // The reader expects a normal map flag after the albedo one, so the writer must emit it too.
            var node = new TerrainBigFileQuadTreeNode();
            Assert.True(BinaryEncoder.SerializeAll(256, ref node, "Node", out byte[] bytes));

            var read = new TerrainBigFileQuadTreeNode();
            Assert.True(BinaryDecoder.SerializeAll(bytes, ref read, "Node"));
            Assert.True(BinaryEncoder.SerializeAll(256, ref read, "Node", out byte[] again));
            // Comparing the re-encoded bytes catches any field that the writer emits but the
            // reader skips, or the other way round.
            Assert.Equal(bytes, again);
        }
    }
}
