/*
 * Builds a closed square track of four deformable blocks by hand and generates a preview mesh from
 * it. The viewer is then moved along the track, and the test checks that the generator keeps
 * updating the same mesh instance.
 */
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.TrackNetwork
{
    [Collection("Engine")]
    public class TrackPreviewMeshGeneratorTests
    {
        [Fact]
        public void PreviewWithMarkersFollowsTheViewerAlongTheTrack()
        {
            var go = new GameObject("PreviewTrack");
            // The object is kept inactive while the track is assembled by hand.
            go.SetActive(false);
            Track track = go.AddComponent<TrackComponent>().Instance;
            track.Versionning();
            // The corners of a 200-unit square, visited in order.
            Vector3[] corners = { new Vector3(0, 0, 0), new Vector3(200, 0, 0), new Vector3(200, 0, 200), new Vector3(0, 0, 200) };
            var nodes = new RoadNode[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                // Each node faces the next corner, with 5 units of road on each side.
                nodes[i] = new RoadNode { Position = corners[i], Forward = (corners[(i + 1) % corners.Length] - corners[i]).normalized, LeftRoadWidth = 5, RightRoadWidth = 5 };
                track.BlockSplineGraph.AddNode(nodes[i]);
            }
            var blocks = new Block[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                Block block = blocks[i] = new Block { Versionned = true, UniqueId = track.GenerateNewUniqueId(), Track = track, Deformable = true };
                track.BlockLinkGraph.AddNode(block);
                if (i > 0) track.BlockLinkGraph.AddLink(blocks[i - 1], block);
                block.Connections.Add(nodes[i]);
                block.Connections.Add(nodes[(i + 1) % corners.Length]);
                var arc = new RoadArc(nodes[i], nodes[(i + 1) % corners.Length], block);
                track.BlockSplineGraph.AddArc(arc);
                arc.SetDefaultTangents();
            }
            track.BlockLinkGraph.AddLink(blocks[corners.Length - 1], blocks[0]);
            foreach (Block block in blocks) block.Create(true);

            var generator = new TrackPreviewMeshGenerator(track, 1, new float[0], true, false, 1f, 1f);
            Mesh mesh = generator.GenerateMesh(2, false);
            // These points are the midpoints of the first side and of the opposite side of the
            // square.
            generator.Update(new Vector3(100, 0, 0));
            generator.Update(new Vector3(100, 0, 200));
            // The updates rework the existing mesh rather than replacing it.
            Assert.Same(mesh, generator.Mesh);
            Object.DestroyImmediate(go);
        }
    }
}
