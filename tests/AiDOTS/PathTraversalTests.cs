/*
 * Checks movement along a four-node straight path given as a registration, which is a node id plus
 * a ratio toward the next node. A signed distance must land on the expected node index and ratio.
 * Overshooting either end must fail unless clamping is asked for. Distances between two
 * registrations must add node spacing and ratios, and the attraction map must score points at the
 * same distance left and right of the path equally. Each test builds its own path with
 * StraightPath and disposes it.
 */
using Drasario.Ai.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Drasario.Tests.AiDOTS
{
    /// <summary>
    /// Path traversal (path following, heatmaps, curvature look-ahead): moving a distance along
    /// the AI path from a registration lands on the right node and ratio, and leaving the path
    /// fails unless clamped to its ends.
    /// </summary>
    [Collection("Engine")]
    public class PathTraversalTests
    {
        /// <summary>
        /// Builds nodes with ids 10 to 13, placed 10 m apart along z. So distanceToPathRoot is 0,
        /// 10, 20, 30. The nodes live in a Temp allocation that the caller must dispose.
        /// </summary>
        private static NativeList<PathNode> StraightPath()
        {
            var nodes = new NativeList<PathNode>(4, Allocator.Temp);
            for (int i = 0; i < 4; i++)
            {
                var node = new PathNode(new PathNodeId((ushort)(10 + i)), new float3(0, 0, 10 * i), new float3(1, 0, 0), new float3(0, 0, 1),
                    new float3(0, 1, 0), new float2(-4, 4), new float2(-5, 5), i / 3f, 0);
                node.distanceToPathRoot = 10 * i;
                // The first node has no predecessor, so its gap is 0; every later node is 10 m
                // from the one before.
                node.distanceToPreviousNode = i == 0 ? 0 : 10;
                nodes.Add(node);
            }
            return nodes;
        }

        [Fact]
        public void TraversalLandsOnTheNodeAndRatioOfTheDistance()
        {
            var nodes = StraightPath();
            // Node 10 sits at index 0, and ratio 0.5 puts the start 5 m from the root.
            var from = new IndexedPathRegistrationData(new PathNodeId((ushort)10), 0, 0.5f);

            // 5 + 12 = 17 m passes node 11 (at 10 m) by 7 m of its 10 m segment, giving index 1
            // and ratio 0.7.
            Assert.True(PathTraversalRequests.TryTraversePath(from, 12f, nodes, out var ahead, false));
            Assert.Equal(11, ahead.pathRegistrationData.pathNodeId.value);
            Assert.Equal(1, ahead.crossedNodeIndex);
            Assert.Equal(0.7f, ahead.pathRegistrationData.ratioToNextNode, 4);

            // A negative distance moves backward: 17 - 17 = 0 m, which is node index 0 with ratio
            // 0.
            Assert.True(PathTraversalRequests.TryTraversePath(ahead, -17f, nodes, out var back, false));
            Assert.Equal(0, back.crossedNodeIndex);
            Assert.Equal(0f, back.pathRegistrationData.ratioToNextNode, 4);
            // GetPathNodeIndex maps an id to its position in the list, here id 12 to index 2.
            Assert.Equal(2, PathHelpers.GetPathNodeIndex(new PathNodeId((ushort)12), nodes));
            nodes.Dispose();
        }

        [Fact]
        public void LeavingThePathFailsUnlessClamped()
        {
            var nodes = StraightPath();
            // Index 2 at ratio 0.5 is 25 m from the root, so 20 m more would reach 45 m, beyond
            // the last node at 30 m.
            var from = new IndexedPathRegistrationData(new PathNodeId((ushort)12), 2, 0.5f);

            Assert.False(PathTraversalRequests.TryTraversePath(from, 20f, nodes, out _, false));
            // With clamping the same move stops on the last node, index 3, at ratio 0.
            Assert.True(PathTraversalRequests.TryTraversePath(from, 20f, nodes, out var end, true));
            Assert.Equal(3, end.crossedNodeIndex);
            Assert.Equal(0f, end.pathRegistrationData.ratioToNextNode);
            nodes.Dispose();
        }

        [Fact]
        public void DistanceToANodeWithZeroRatioEndsOnThatNode()
        {
            using var world = new World("PathDistance");
            var nodes = StraightPath();
            // TryComputeDistanceOnPath reads a DynamicBuffer, so the nodes are copied into a
            // buffer on an entity of a throwaway world.
            var buffer = world.EntityManager.AddBuffer<PathNode>(world.EntityManager.CreateEntity());
            buffer.AddRange(nodes.AsArray());
            var from = new PathRegistrationData(new PathNodeId((ushort)10), 0.5f);

            // From 5 m to node 12 at ratio 0 (20 m) is 15 m.
            Assert.True(PathTraversalRequests.TryComputeDistanceOnPath(from, new PathRegistrationData(new PathNodeId((ushort)12), 0f), buffer, out float distance));
            Assert.Equal(15f, distance, 4);
            // To node 13 at ratio 0 (30 m) is 25 m.
            Assert.True(PathTraversalRequests.TryComputeDistanceOnPath(from, new PathRegistrationData(new PathNodeId((ushort)13), 0f), buffer, out distance));
            Assert.Equal(25f, distance, 4);
            nodes.Dispose();
        }

        [Fact]
        public void AttractionMapGivesTheLeftRacingBandAsTheRight()
        {
            using var world = new World("AttractionMap");
            var map = world.EntityManager.AddBuffer<AttractionMapElement>(world.EntityManager.CreateEntity());
            // The map starts as eleven zeroed cells, matching the cell count of 11 passed below.
            for (int i = 0; i < 11; i++) map.Add(new AttractionMapElement(0));
            // A 10 m wide map from 4 m left of the path to 6 m right of it, one cell a metre.
            HeatMapRequests.ComputeBaseAttractionMapFromPath(ref map, new MapTrackData(10f, -4f, 4), 11,
                new AttractionMapParameters(.35f, 1.3f, .2f, .06f, 0f));

            // Cell 1 lies 3 m left of the path and cell 7 lies 3 m right of it, so their values
            // must match.
            Assert.Equal(map[7].value, map[1].value);
        }
    }
}
