/*
 * Builds a track's topology with an undirected depth-first search over its blocks, grouped by the
 * merger's blocks-per-mesh count.
 */
namespace Drasario.TrackNetwork
{
    public static class ManuallySelectedTrackVisibilityHelpers
    {
        public static void ComputeTopology(Track track, ref Topology topology)
        {
            new UndirectedDepthFirstSearchTopologyCreator()
            {BlockCountPerMeshGroup = track.BlocksMerger.MergeBlocksCount}.Create(track.Blocks, ref topology);
        }
    }
}
