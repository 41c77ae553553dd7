/*
 * Adds, imports and removes track blocks while keeping the block spline graph (nodes and arcs),
 * the ordered block link graph and each block's GameObject in step. Adding runs AddBlock(count) →
 * AddBlock(node, count) → AddBlock(node) → AddBlock(source, target). The last of these inserts the
 * block into the link graph, links its neighbours, creates its arc and then renumbers every
 * GameObject. Removal enters through the static DeleteObjects hook, which acts on Track.Current
 * rather than on an instance. It removes by selected spline nodes or by selected block objects,
 * raises BlocksRemoved, then destroys the GameObjects with undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class BlockFactory
    {
        private Track _track;
		private Action<IList<Block>> _blocksRemoved;
		
		public Track Track
		{
			get { return _track; }
		}
		
		public BlockSplineGraph BlockSplineGraph
		{
			get { return _track.BlockSplineGraph; }
		}
		
		public BlockLinkGraph BlockLinkGraph
		{
			get { return _track.BlockLinkGraph; }
		}
		
		public event Action<IList<Block>> BlocksRemoved
		{
			// Removing before adding means a handler subscribed twice still appears only once in
			// the delegate.
			add { _blocksRemoved -= value; _blocksRemoved += value; }
			remove { _blocksRemoved -= value; }
		}
		
		static BlockFactory()
		{
			// Runs once, on first use of the type, so one hook serves every BlockFactory instance.
			DestroyableBehaviour.OnDeleteDelegate += DeleteObjects;
		}


        public BlockFactory(Track track)
        {
            _track = track;
        }

        public Block AddBlock(RoadNode sourceNode, RoadNode targetNode)
        {
			Block sourceBlock = sourceNode.GetFirstParent() as Block;
			Block targetBlock = targetNode.GetFirstParent() as Block;
			
            Block block = new Block();
			block.Versionned = true;
			block.UniqueId = Track.GenerateNewUniqueId();
			
			// Gets insert index
			BlockLinkGraph.InsertNode(GetBlockInsertIndex(sourceNode, targetNode), block);
			
			// Copy virtual meshes team
			if (targetBlock != null)
			{
				// The target block's sub-block models take priority over the source's; if neither
				// end node has a parent block, nothing is copied.
				block.SubBlockModels.CopyFrom(targetBlock.SubBlockModels);
			}
			else if (sourceBlock != null)
			{
				block.SubBlockModels.CopyFrom(sourceBlock.SubBlockModels);
			}
			
			// Linking source → new → target places the new block between its neighbours in the
			// chain.
			if (sourceBlock != null)
			{
				BlockLinkGraph.AddLink(sourceBlock, block);
			}
			
			if (targetBlock != null)
			{
				BlockLinkGraph.AddLink(block, targetBlock);
			}
			
			block.Track = Track;
			block.Deformable = true;
			
            block.Connections.Add(sourceNode);
            block.Connections.Add(targetNode);
			
			// Create arcs
            block.CreateGameObject();
			
			InsertArc( sourceNode, targetNode, block);
			block.Create(true);
			
			TrackTools.UndoCreatedObject(block.GameObject, block.Name);

            // Every block is renumbered because inserting at an index shifts the indexes of all
            // later blocks.
            UpdateBlocksGameObjects("Add block");
			return block;
        }

        public Block AddBlock(int count)
        {
			Track.UndoRecord("Add block");
			
			RoadNode node;
			
			if (BlockSplineGraph.Nodes.IsEmpty)
			{
				node = new RoadNode();
				BlockSplineGraph.AddNode(node);
			}
			else
			{
				// Continues the chain from the target node of the last block in the link graph.
				node = BlockLinkGraph.Nodes.LastOrDefault.TargetNode;
			}
			
			return AddBlock(node, count);
        }
		
        public Block AddBlock(RoadNode sourceNode)
        {
            RoadNode targetNode = BlockSplineGraph.Split(sourceNode, null, true);
			
			// When Split returns null, a clone of the source node becomes the target, so the new
			// block still has a separate end node.
			if (targetNode == null)
			{
				targetNode = sourceNode.Clone();
				
				BlockSplineGraph.AddNode(targetNode);
			}
			
			return AddBlock(sourceNode, targetNode);
        }

        /// <summary>
        /// Each iteration starts from the previous block's TargetNode, so the blocks are laid end
        /// to end; a count of zero or less returns null.
        /// </summary>
        public Block AddBlock(RoadNode sourceNode, int count)
        {
			Track.UndoRecord("Add block");
			
			Block lastBlock = null;
			
			for (int i = 0; i < count; ++i)
			{
				lastBlock = AddBlock(sourceNode);
				sourceNode = lastBlock.TargetNode;
			}
			
			return lastBlock;
        }
		
		public void RemoveAllBlocks()
		{
            // Gathers every block's GameObject and deletes them in a single
            // DestroyableBehaviour.DeleteObjects call.
            List<GameObject> blockGameObjets = new List<GameObject>();
            for (int i = 0; i < Track.Blocks.Count; i++)
            {
                blockGameObjets.Add(Track.Blocks[i].GameObject);
            }
            DestroyableBehaviour.DeleteObjects(blockGameObjets.ToArray());
		}
		
		/// <summary>
		/// Moves the other track's Block objects into this track and gives them new ids from this
		/// track's generator before the graphs are merged. GameObjects are then created and
		/// returned in block order.
		/// </summary>
		public GameObject[] ImportTrack(Track track)
		{
			Block[] blocks = new Block[track.Blocks.Count];
			
			for (int i = 0; i < track.Blocks.Count; ++i)
			{
				Block block = track.Blocks[i];
				block.Track = _track;
				blocks[i] = block;
				block.UniqueId = _track.GenerateNewUniqueId();
			}
			
			_track.RoadGraph.AddGraph(track.RoadGraph);
			_track.BlockSplineGraph.AddGraph(track.BlockSplineGraph);
			_track.BlockLinkGraph.AddGraph(track.BlockLinkGraph);
			
			GameObject[] gameObjects = new GameObject[blocks.Length];
			
			for (int i = 0; i < blocks.Length; ++i)
			{
				Block block = blocks[i];
				block.CreateGameObject();
				gameObjects[i] = block.GameObject;
			}
			
			return gameObjects;
		}

        /// <summary>
        /// If both ends already belong to blocks, the block goes at the target block's index, just
        /// before it. If the source has an outward arc, it goes at 0. Otherwise it is appended;
        /// with blocks 0, 1 and 2 it gets index 3.
        /// </summary>
        private int GetBlockInsertIndex(RoadNode sourceNode, RoadNode targetNode)
        {
			Block sourceBlock = sourceNode.GetFirstParent() as Block;
			Block targetBlock = targetNode.GetFirstParent() as Block;
			
			if (sourceBlock != null && targetBlock != null)
			{
				return targetBlock.Index;
			}
			
			if (sourceNode.GetFirstOutwardArc() != null)
			{
				return 0;
			}
			
			return this.BlockLinkGraph.Nodes.Count;
        }

        private RoadArc InsertArc(RoadNode sourceNode, RoadNode targetNode, Block block)
        {
            RoadArc arc;

            // With a reversed tangent, the arc runs from target to source and gets a negative
            // in-tangent length.
            if (targetNode.FirstTangentReversed || targetNode.Arcs.IsEmpty && sourceNode.FirstTangentReversed)
            {
                arc = new RoadArc( targetNode, sourceNode, block );
				arc.TangentInLength = -arc.DefaultLength;
				arc.TangentOutLength = arc.DefaultLength;
            }
            else
            {
                arc = new RoadArc( sourceNode, targetNode, block );
            }

            // For a first block, the source node's transform is set. Otherwise the target's
            // transform is built from the source's forward and the point DefaultLength ahead of
            // it: a source at the origin facing +Z with DefaultLength 10 gives (0,0,10).
            if (sourceNode.Arcs.IsEmpty)
            {
				Vector3 tangentIn = sourceNode.Position - sourceNode.Forward * arc.DefaultLength;
                Matrix4x4 nodeXform = MathTools.LookAt(sourceNode.Forward, tangentIn);
				
				SplineTransformer<RoadNode, RoadArc>.SetNodeWorldTransform(sourceNode, nodeXform);
            }
            else
            {
                Matrix4x4 nodeXform = MathTools.LookAt(sourceNode.Forward, sourceNode.Position + sourceNode.Forward * arc.DefaultLength);
				
				SplineTransformer<RoadNode, RoadArc>.SetNodeWorldTransform(targetNode, nodeXform);
            }

            BlockSplineGraph.AddArc(arc);
            arc.SetDefaultTangents();

            return arc;
        }
		
		private void UpdateBlocksGameObjects(string commandName)
		{
			for (int i = 0; i < BlockLinkGraph.Nodes.Count; ++i)
			{
				Block block = BlockLinkGraph.Nodes[i];
				
				if (block.GameObject != null)
				{
					// Both objects are recorded before BlockIndex is written so undo restores the
					// old numbering; blocks without a GameObject are skipped but keep their slot
					// in i.
					TrackTools.UndoRecordObject(block.GameObject, commandName);
					TrackTools.UndoRecordObject(block.GameObject.GetComponent<BlockComponent>(), commandName);
					
					block.GameObject.GetComponent<BlockComponent>().BlockIndex = i;
					
					block.UpdateName();
				}
			}
		}
		
		private Block RemoveNode(RoadNode node)
		{
			// The owning block is found through the node's first forward arc; a node with none
			// removes nothing and returns null.
			RoadArc arc = node.FirstForwardArc;
			
			if (arc == null)
			{
				return null;
			}
			
			Block block = arc.GetParent();
			RoadNode otherNode = arc.SourceNode == node ? arc.TargetNode : arc.SourceNode;
			
			// The gap is closed only for a block with at most two connections and no anchored end.
			bool alignNodesAndWeld = block.Connections.Count <= 2 && !node.Anchor && !otherNode.Anchor;
			
			BlockGraphUpdater updater = new BlockGraphUpdater(block);
			updater.RemoveBlock();
			
			if (alignNodesAndWeld)
			{
				otherNode.AlignTo(node);
				
				// Weld needs both nodes still in a graph after RemoveBlock.
				if (node.Graph != null && otherNode.Graph != null)
				{
					BlockSplineGraph.Weld(otherNode, node, true);
				}
			}
			
			return block;
		}
		
		private void RemoveNodes(List<RoadNode> nodes)
		{
			Track.UndoRecord("Remove block");

			// The set ensures that several selected nodes of one block remove that block only
			// once.
			HashSet<Block> blocks = new HashSet<Block>();
			
			nodes = SplineGraphTools<RoadNode, RoadArc>.SortNodes(nodes, false);
			
			foreach (RoadNode node in nodes)
			{
				Block block = node.ForwardParent as Block;
				if (block != null && !blocks.Contains(block))
				{
					RemoveNode(node);
					blocks.Add(block);
				}
			}

			UpdateBlocksGameObjects("Remove block");
			
			List<Block> blocksList = new List<Block>(blocks);
			
			// Handlers run before the GameObjects are destroyed, so they still see them.
			if (_blocksRemoved != null)
			{
				_blocksRemoved(blocksList);
			}

            foreach (Block block in blocksList)
            {
                if (block.GameObject != null)
                {
					TrackTools.UndoDestroyObjectImmediate(block.GameObject);
                }
            }
		}
		
        /// <summary>
        /// Takes block objects out of the caller's selection list and removes those blocks from
        /// Track.Current.
        /// </summary>
        private static void DeleteObjects(List<GameObject> selection)
        {
            List<Block> blocks = new List<Block>();
			
			for (int i = 0; i < selection.Count; ++i)
			{
				BlockComponent component = selection[i].GetComponent<BlockComponent>();
                if (component != null)
                {
                    blocks.Add(component.Block);
                    selection.RemoveAt(i);
					// Stepping back rechecks the slot that the next element shifted into: for
					// [blockA, blockB, C], removing blockA moves blockB to 0, which is then
					// checked.
					--i;
                }
			}
			
			Track currentTrack = Track.Current;
			
			if (currentTrack != null)
			{
                LandscapeAreaManager landscapeAreaMgr = currentTrack.GetComponent<LandscapeAreaManager>();
                if (landscapeAreaMgr != null)
                {
                    foreach (var block in blocks)
                    {
                        // Landscape mappings are dropped for the collected blocks before either
                        // removal path runs.
                        landscapeAreaMgr.BlocksToLandscapeAreas.Remove(block);
                    }
                }
				
				List<RoadNode> selectedSplineNodes = currentTrack.BlockSplineGraphHandler.Selection.GetSelectedObjects<RoadNode>();
				
				// The selection is read and then cleared before any removal.
				currentTrack.BlockSplineGraphHandler.Selection.ClearSelection();
				
				foreach (RoadNode splineNode in selectedSplineNodes)
				{
                    if (splineNode.ForwardParent != null)
                    {
                        // If any selected spline node has a forward parent block, the whole node
                        // list goes through RemoveNodes and the separately collected blocks are
                        // not removed here.
                        currentTrack.BlockFactory.RemoveNodes(selectedSplineNodes);
                        return;
                    }
				}
				
				// With no spline nodes selected, the selected block objects are removed directly,
				// without the align-and-weld step.
				if (selectedSplineNodes.Count == 0 && blocks.Count != 0)
				{
					currentTrack.UndoRecord("Remove block");
					
					foreach (Block block in blocks)
					{
						BlockGraphUpdater updater = new BlockGraphUpdater(block);
						updater.RemoveBlock();
					}
					
					currentTrack.BlockFactory.UpdateBlocksGameObjects("Remove block");
					if (currentTrack.BlockFactory._blocksRemoved != null)
					{
						currentTrack.BlockFactory._blocksRemoved(blocks);
					}

                    foreach (Block block in blocks)
                    {
                        if (block.GameObject != null)
                        {
					        TrackTools.UndoDestroyObjectImmediate(block.GameObject);
                        }
                    }
				}
			}
        }
    }
}
