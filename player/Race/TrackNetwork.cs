// The track network of the track in France (its scene's Track object, Track_France), built in code as the scene file
// would hold it: the TrackComponent's track with its parts (streaming, deformer, visibility, ...) and one closed chain
// of blocks along the loop, a block from each gate to the next (no model: art blank), each with its spline arc in the
// block spline graph and its road arc in the road graph, as the track editor's block graph updater lays them out.
using Drasario.RoadGraph;
using Drasario.TrackNetwork;
using UnityEngine;

namespace Drasario.Player
{
    public static class TrackNetworkScene
    {
        /// <summary>The track object, built inactive and woken once its blocks are in (as a loaded scene's objects).</summary>
        public static void Build()
        {
            var go = new GameObject("Track");
            go.SetActive(false);
            Track track = go.AddComponent<TrackComponent>().Instance;
            track.Versionning();

            int count = TrackFrance.Gates.Length;
            var nodes = new RoadNode[count];
            for (int i = 0; i < count; i++)
            {
                nodes[i] = new RoadNode { Position = TrackFrance.Gates[i], Forward = TrackFrance.Directions[i],
                    LeftRoadWidth = TrackFrance.HalfWidth, RightRoadWidth = TrackFrance.HalfWidth };
                track.BlockSplineGraph.AddNode(nodes[i]);
            }

            var blocks = new Block[count];
            for (int i = 0; i < count; i++)
            {
                Block block = blocks[i] = new Block { Versionned = true, UniqueId = track.GenerateNewUniqueId(), Track = track, Deformable = true };
                track.BlockLinkGraph.AddNode(block);
                if (i > 0) track.BlockLinkGraph.AddLink(blocks[i - 1], block);
                block.Connections.Add(nodes[i]);
                block.Connections.Add(nodes[(i + 1) % count]);
                var arc = new RoadArc(nodes[i], nodes[(i + 1) % count], block);
                track.BlockSplineGraph.AddArc(arc);
                arc.SetDefaultTangents();
                var blockObject = new GameObject(string.Format("Block_{0:000}", i));
                blockObject.transform.SetParent(go.transform, false);
                blockObject.AddComponent<BlockComponent>().BlockIndex = i;
            }
            track.BlockLinkGraph.AddLink(blocks[count - 1], blocks[0]);
            foreach (Block block in blocks) block.Create(true);

            go.SetActive(true);
        }
    }
}
