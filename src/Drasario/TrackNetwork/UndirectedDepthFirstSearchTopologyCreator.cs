/*
 * Splits the track blocks into root mesh groups by walking the block graph depth first. Create
 * checks its input, resets the counters and shared lists, starts the walk at a track end, then
 * restarts it from each block still unvisited. VisitNode gives every block a group index and a
 * position within that group. It opens a new group when a block is not linked to the previous one
 * or the group is full, and adds the enabled blocks to each group's list.
 */
using Drasario.Common;
using Drasario.RoadGraph;

namespace Drasario.TrackNetwork
{
    public class UndirectedDepthFirstSearchTopologyCreator : ITopologyCreator
    {
        public int BlockCountPerMeshGroup
        {
            set
            {
                _blockCountPerMeshGroup = value;
            }
        }
        /// <summary>
        /// Maximum number of blocks per group; Create rejects values of 0 or less.
        /// </summary>
        private int _blockCountPerMeshGroup;

        /// <summary>
        /// Last block placed in the current group, or null when the next block must open a new
        /// group.
        /// </summary>
        private Block _previousBlock;
        private int _currentRootMeshIndex;
        private int _currentSubBlockIndex;

        /// <summary>
        /// Copy of the caller's struct; its list fields refer to the same lists, so filling them
        /// here also fills the caller's topology.
        /// </summary>
        Topology _topology;

        /// <summary>
        /// </summary>
        public void Create(NodeLinkCollection<Block> blocks, ref Topology topology)
        {            
            // Invalid input only logs an error and leaves the topology untouched.
            if((blocks == null) || (blocks.Count == 0))
            {
                Logger.LogError(GetType().FullName, "Invalid list of blocks.");
                return;
            }

            if(_blockCountPerMeshGroup <= 0)
            {
                Logger.LogError(GetType().FullName, "Invalid block count per mesh group, it should be > 0 (actual value : " + _blockCountPerMeshGroup + ").");
                return;
            }
            
            _topology = topology;
            UndirectedDepthFirstSearch<Block> df;

            InitializeTopologyCreation(blocks, out df);
            ProcessTopologyCreation(blocks, df);
        }

        /// <summary>
        /// </summary>
        private void InitializeTopologyCreation(NodeLinkCollection<Block> blocks, out UndirectedDepthFirstSearch<Block> df)
        {
            _previousBlock = null;
            // Set to -1 so that the first visited block, which has no previous block, opens group
            // 0.
            _currentRootMeshIndex = -1;
            _currentSubBlockIndex = 0;

            // Initialize lists to blocks count.
            int blocksCount = blocks.Count;

            // block.Index addresses these lists, so every block Index must be below the block
            // count.
            ListExtensions.SetMaxSize(_topology.rootMeshIndexs, blocksCount, 0);
            ListExtensions.SetMaxSize(_topology.subBlockIndexs, blocksCount, 0);

            // Clear list to avoid conflict with previous execution.
            _topology.topologies.Clear();

            df = new UndirectedDepthFirstSearch<Block>();

            UndirectedSearch<Block> us = df;
            us.VisitNode += VisitNode;
        }

        /// <summary>
        /// </summary>
        private void ProcessTopologyCreation(NodeLinkCollection<Block> blocks, UndirectedDepthFirstSearch<Block> df)
        {
            int firstBlockToVisit = ComputeFirstBlockToVisit(blocks);
            df.Visit(blocks[firstBlockToVisit]);

            // Iterate with the initial ordering of 'blocks' instead of indexes in the graph.
            int count = blocks.Count;
            // Later walks cover blocks the first walk did not reach, such as disconnected parts,
            // in the order of the list.
            for(int i = 0; i < count; i++)
            {
                Block b = blocks[i];
                if(!df.IsVisitedNode(b))
                {
                    df.Visit(b);
                }
            }
        }

        /// <summary>
        /// </summary>
        private int ComputeFirstBlockToVisit(NodeLinkCollection<Block> blocks)
        {
            if(blocks.Count == 1)
            {
                return 0;
            }

            // Starting at an end of the track lets groups grow from that end; with no such block,
            // for example on a closed loop, block 0 is used.
            int blockIndex = FindFirstBlockWithOnlyOneNeighbor(blocks);
            return (blockIndex > -1) ? blockIndex : 0;
        }

        /// <summary>
        /// </summary>
        private int FindFirstBlockWithOnlyOneNeighbor(NodeLinkCollection<Block> blocks)
        {
            // Assume that blocks are ordered on the track.
            int count = blocks.Count;
            for(int i = 0; i < count; ++i)
            {
                Block block = blocks[i];

                Block next = block.GetPreviousBlock();
                Block previous = block.GetNextBlock();

                // True when exactly one of the two neighbours exists, which marks the block as a
                // track end.
                if(((next != null) && (previous == null)) || ((next == null) && (previous != null)))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// </summary>
        private void VisitNode(Block block, VisitParameters parameters)
        {
            // A new group starts when there is no previous block or the depth-first walk jumped to
            // a block not linked to it.
            if((_previousBlock == null) || (!_previousBlock.HasLink(block)))
            {
                _topology.topologies.Add(new NodeLinkList<Block>());
                _currentRootMeshIndex++;
                _currentSubBlockIndex = 0;
            }

            // Disabled blocks still get indexes but are left out of the group's block list.
            if(block.Enabled)
            {
                _topology.topologies[_currentRootMeshIndex].Add(block);
            }

            int i = block.Index;
            _topology.rootMeshIndexs[i] = _currentRootMeshIndex;
            _topology.subBlockIndexs[i] = _currentSubBlockIndex;
            _currentSubBlockIndex++;

            // Example with a group size of 3 along a chain A-B-C-D: A, B and C get group 0,
            // positions 0 to 2. The counter then reaches 3, so D opens group 1 at position 0.
            if(_currentSubBlockIndex == _blockCountPerMeshGroup)
            {
                _previousBlock = null;
            }
            else
            {
                _previousBlock = block;
            }
        }
    }
}
