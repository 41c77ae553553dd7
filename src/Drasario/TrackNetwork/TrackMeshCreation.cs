/*
 * Topology bundles the lists an ITopologyCreator fills: each block's root mesh index and sub-block
 * index, plus the block list for each root mesh group.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// </summary>
    public struct Topology
    {
        public List<int> rootMeshIndexs;
        public List<int> subBlockIndexs;
        public List<RoadGraph.NodeLinkList<Block>> topologies;
    }

    public interface ITopologyCreator
    {
        void Create(RoadGraph.NodeLinkCollection<Block> blocks, ref Topology topology);
    }
}
