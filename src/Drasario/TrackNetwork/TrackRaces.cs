/*
 * Restricts a track to one race route by enabling only the blocks on a path and capping junction
 * exits that lead off the route with plug blocks built from a model. In the editor,
 * UpdatePlugginBlocks creates one plug per connection of each junction and stores them per
 * junction in _adjacencies; applying a route enables the route blocks and moves plugs onto
 * junction exits that lead to disabled blocks. In play mode, plugs are instead swapped with the
 * disabled neighbours: connections, road arcs and unique IDs are exchanged, and the link and merge
 * changes are queued, then replayed on the block link graph and merger topologies when the
 * deformer raises its post-deform event. TrackRacesAppliedPathData records the applied road path,
 * its distinct blocks in order and its length, and is discarded whenever a new path is applied or
 * the route is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.RoadGraph;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Snapshot of a road path applied as a race: the path itself, its first path item, its
    /// measured length and the distinct blocks it crosses in first-visit order.
    /// </summary>
    public class TrackRacesAppliedPathData
    {
        private Path<RoadNode, RoadArc> _path;

        private PathItem<RoadNode, RoadArc> _pathStart;

        private float _pathLength;

        private List<Block> _pathOrderedBlocks;

        #region Getter

        public Path<RoadNode, RoadArc> Path { get { return _path; } }

        public PathItem<RoadNode, RoadArc> PathStart { get { return _pathStart; } }

        public float PathLength { get { return _pathLength; } }

        public List<Block> PathOrderedBlocks { get { return _pathOrderedBlocks; } }

        public bool IsClosed
        {
            get
            {
                // The path starts and ends on the same arc, so it counts as closed only if that
                // arc is travelled in the same direction both times; entering forward and leaving
                // reversed is not a loop.
                if (_path.Arcs[0] == _path.Arcs[_path.Arcs.Count - 1])
                {
                    return _path.IsReversed(0) == _path.IsReversed(_path.Arcs.Count - 1);
                }
                else
                {
                    // With different end arcs, closed means the path ends on the node where it
                    // started.
                    return _path.StartNode == _path.EndNode;
                }
            }
        }

        #endregion

        public TrackRacesAppliedPathData(Path<RoadNode, RoadArc> path)
        {
            this._path = path;

            List<RoadArc> allArcs = _path.Arcs;

            _pathOrderedBlocks = new List<Block>();

            // Collects each arc's parent block once, in the order the path first reaches it; arcs
            // in blocks B1, B1, B2, B1 give [B1, B2].
            for (int i                      = 0; i < allArcs.Count; i++)
            {
                RoadArc arc                 = allArcs[i];

                if (!_pathOrderedBlocks.Contains(arc.GetParent()))
                {
                    _pathOrderedBlocks.Add(arc.GetParent());
                }
            }

            _pathStart = PathItem<RoadNode, RoadArc>.GetFirst(_path);
            PathItem<RoadNode, RoadArc> pathEnd = PathItem<RoadNode, RoadArc>.GetLast(_path);

            // Length is the distance measured along the path from its first item to its last.
            _pathLength = _pathStart.ComputeDistance(pathEnd);
        }

        /// <summary>
        /// Replaces the stored path, start item and length with those of the new path; the ordered
        /// block list built in the constructor is left as it was.
        /// </summary>
        public void Recompute(Path<RoadNode, RoadArc> path)
        {
            _pathStart = PathItem<RoadNode, RoadArc>.GetFirst(path);
            PathItem<RoadNode, RoadArc> pathEnd = PathItem<RoadNode, RoadArc>.GetLast(path);

            float newPathLength = _pathStart.ComputeDistance(pathEnd);

            // If the new length is not AlmostEquals the old one within a tolerance of 1.0, an
            // error is logged, but the new values are stored either way.
            if(!newPathLength.AlmostEquals(_pathLength,1.0f))
            {
                Logger.LogError("RoadNetworkTrackRaceData","Was asked to recompute path, but evaluated lengths seem too different : {0:d2}m -> {1:d2}m");
            }
            _pathLength = newPathLength;
            _path= path;
        }

        /// <summary>
        /// Clears the path and block list and drops both references; a second call does nothing
        /// because of the null checks.
        /// </summary>
        public void Delete()
        {
            if(_path != null)
            {
                _path.Clear();
                _path = null;
            }
            if(_pathOrderedBlocks != null)
            {
                _pathOrderedBlocks.Clear();
                _pathOrderedBlocks = null;
            }
        }
    }

    public class TrackRaces : TrackPartComponent
    {
        /// <summary>
        /// Prefab assigned to every plug block this component creates.
        /// </summary>
        [DtdSerializeField]
        private GameObject _pluggingModel;

        /// <summary>
        /// Every plug block this component created; IsJunction never treats these as junctions.
        /// </summary>
        [DtdSerializeField]
        private DtdHashSet<Block> _pluggingBlocks;

        /// <summary>
        /// For each junction, one entry per connection index: the plug for that exit, or null when
        /// the exit has no neighbouring block.
        /// </summary>
        [DtdSerializeField]
        private Dictionary<Block, List<Block>> _adjacencies;

        /// <summary>
        /// Play-mode queues filled by ApplyAdjacentBlocks and replayed in TrackPostDeformBlocks;
        /// RuntimeApplyBlocks clears them so only the latest route is replayed.
        /// </summary>
        private List<KeyValuePair<Block, Block>> _removeLinks;

        private List<KeyValuePair<Block, Block>> _addLinks;

        /// <summary>
        /// Maps each hidden neighbour block to the plug that replaces it in the merger topologies.
        /// </summary>
        private Dictionary<Block, Block> _swaps;

        private TrackRacesAppliedPathData _currentlyAppliedRaceData;

        #region Getter

        public GameObject PluggingModel { get => _pluggingModel; set{ _pluggingModel = value; } }

        public bool HasRaceBeenApplied { get{ return _currentlyAppliedRaceData != null;} }

        public TrackRacesAppliedPathData CurrentlyAppliedRaceData { get { return _currentlyAppliedRaceData;} }

        #endregion

        public TrackRaces()
        {
            _pluggingBlocks = new DtdHashSet<Block>();
            _adjacencies = new Dictionary<Block, List<Block>>();
            _removeLinks = new List<KeyValuePair<Block, Block>>();
            _addLinks = new List<KeyValuePair<Block, Block>>();
            _swaps = new Dictionary<Block, Block>();
        }

        /// <summary>
        /// Editor and play mode use different strategies; see EditorApplyBlocks and
        /// RuntimeApplyBlocks.
        /// </summary>
        public void ApplyBlocks(List<Block> blocks)
        {
            if (TrackTools.EditorMode)
            {
                EditorApplyBlocks(blocks);
            }
            else
            {
                RuntimeApplyBlocks(blocks);
            }
        }

        [ShowMethod]
        public void UpdatePlugginBlocks()
        {
            // Iterates a ToList copy because creating and removing blocks below changes
            // Track.Blocks during the loop.
            foreach(Block block in Track.Blocks.ToList())
            {
                if(IsJunction(block))
                {
                    List<Block> adjacencies;
                    if(!_adjacencies.TryGetValue(block, out adjacencies))
                    {
                        adjacencies = new List<Block>();
                        _adjacencies.Add(block, adjacencies);
                    }

                    TryCreatePlugginBlocks(block, adjacencies);

                    // Walks backwards so RemoveAt does not shift indices still to visit; with 5
                    // stored plugs and 3 connections it removes indices 4 and 3.
                    for(int i=adjacencies.Count-1;i>=block.Connections.Count;i--)
                    {
                        Block adjacency = adjacencies[i];
                        if(adjacency != null)
                        {
                            _pluggingBlocks.Remove(adjacency);
                            RemoveBlock(adjacency);
                        }
                        adjacencies.RemoveAt(i);
                    }
                }
                else
                {
                    RemoveAdjacencies(block);
                }
            }

            // Copies of the key set and plug set are iterated because RemoveAdjacencies and Remove
            // change the collections being walked.
            foreach(Block block in new List<Block>(_adjacencies.Keys))
            {
                if(block.Graph == null)
                {
                    RemoveAdjacencies(block);
                }
            }

            foreach(Block block in new List<Block>(_pluggingBlocks))
            {
                if(block.Graph==null)
                {
                    _pluggingBlocks.Remove(block);
                }
            }
        }

        [ShowMethod]
        public void EditorRestoreTrack()
        {
            foreach(Block block in Track.Blocks)
            {
                block.Enabled = !_pluggingBlocks.Contains(block);
            }

            DestroyAppliedPathData();

            Track.Deformer.Deform();
        }

        [ShowMethod]
        public void RemovePlugginBlocks()
        {
            foreach(Block block in _pluggingBlocks)
            {
                RemoveBlock(block);
            }
            _pluggingBlocks.Clear();
            _adjacencies.Clear();
        }

        public bool IsPlugging(Block block)
        {
            return _pluggingBlocks.Contains(block);
        }

        /// <summary>
        /// Appends to path the breadth-first route between each pair of consecutive blocks, without
        /// clearing path first; shared blocks appear twice, as the end of one leg and the start of
        /// the next. For [A, C, E] on a chain A-B-C-D-E it appends A,B,C,C,D,E; fewer than two
        /// blocks add nothing.
        /// </summary>
        public static void CompletePath(List<Block> blocks, List<Block> path)
        {
            Block previousBlock = null;
            foreach(Block block in blocks)
            {
                if(previousBlock != null)
                {
                    path.AddRange(GetPath(previousBlock, block));
                }
                previousBlock = block;
            }
        }

        /// <summary>
        /// Replaces any previous applied path and enables the blocks it crosses; in play mode with
        /// a deformer that does not deform on play, frame pools are initialised if that component
        /// exists and the deformer's coroutine is yielded, so the caller waits for the deform.
        /// </summary>
        public IEnumerator ApplyOnDemandPathCoroutine(Path<RoadNode, RoadArc> path)
        {
            DestroyAppliedPathData();

            _currentlyAppliedRaceData = new TrackRacesAppliedPathData(path);

            ApplyBlocks(_currentlyAppliedRaceData.PathOrderedBlocks);

            TrackDeformer deformer = Track.Deformer;
            if(!TrackTools.EditorMode && deformer != null && !deformer.DeformOnPlay)
            {
                //FRAMEPOOL INITIALISATION START
                FramePoolInitializerTrackComponent framePoolInitializer = Track.GetComponent<FramePoolInitializerTrackComponent>();
                if (framePoolInitializer != null)
                {
                    framePoolInitializer.TryInitializeFramePools();
                }
                //FRAMEPOOL INITIALISATION END

                yield return deformer.DeformCoroutine();
            }
        }

        /// <summary>
        /// Re-measures the applied data against the given path; with no applied data only a warning
        /// is logged.
        /// </summary>
        public void TMPPleaseApplyOnDemandPathAgainSinceItMayHaveBeenShiftedInTheMeantimeAndWeDontKnowWhy(Path<RoadNode, RoadArc> path)
        {
            if(_currentlyAppliedRaceData != null)
            {
                _currentlyAppliedRaceData.Recompute(path);
            }
            else
            {
                Logger.LogWarning(this.GetType().Name, "There is no _currentlyAppliedRaceData on the TrackRaces. That may be an issue, as we won't be able to recompute path.");
            }
        }

        public void ClearAppliedOnDemandPath()
        {
            DestroyAppliedPathData();
        }

        /// <summary>
        /// Breadth-first search over the undirected block graph from sourceBlock; when targetBlock
        /// is visited, its parent chain is walked back and each block inserted at the front, so the
        /// result runs source to target. An unreachable target leaves the list empty.
        /// </summary>
        private static List<Block> GetPath(Block sourceBlock, Block targetBlock)
        {
            List<Block> path = new List<Block>();

            UndirectedBreadthFirstSearch<Block> visitor = new UndirectedBreadthFirstSearch<Block>();
            visitor.VisitNode += (block, parameters) => 
            {
                if(block == targetBlock) 
                { 
                    while (block != null)
                    {
                        path.Insert(0, block);
                        block = visitor.GetParentNode(block);
                    }
                    parameters.Stop(false);
                }
            };

            visitor.Visit(sourceBlock);

            return path;
        }

        /// <summary>
        /// Play-mode route: disables all blocks, enables the route blocks, then swaps plugs in at
        /// each junction on the route.
        /// </summary>
        private void RuntimeApplyBlocks(List<Block> blocks)
        {
            _removeLinks.Clear();
            _addLinks.Clear();
            _swaps.Clear();
            foreach(Block allBlock in Track.Blocks)
            {
                allBlock.Enabled = false;
            }

            foreach(Block block in blocks)
            {
                block.Enabled = true;
            }

            // Junctions are handled only after every route block is enabled, because a neighbour's
            // Enabled flag decides whether its exit needs a plug.
            foreach(Block block in blocks)
            {
                if (IsJunction(block))
                {
                    ApplyAdjacentBlocks(block);
                }
            }
        }

        /// <summary>
        /// Editor route: same enabling as play mode, but plugs are enabled and moved onto the exit
        /// node rather than swapped, and the track is redeformed at once.
        /// </summary>
        private void EditorApplyBlocks(List<Block> blocks)
        {
            foreach(Block allBlock in Track.Blocks)
            {
                allBlock.Enabled = false;
            }

            foreach(Block block in blocks)
            {
                block.Enabled = true;
            }

            foreach(Block block in blocks)
            {
                List<Block> adjacencies;

                if (IsJunction(block) && _adjacencies.TryGetValue(block, out adjacencies))
                {
                    // Bounded by adjacencies.Count while indexing Connections with the same i, so
                    // the stored list must not be longer than the junction's connections, which
                    // UpdatePlugginBlocks enforces by trimming.
                    for (int i = 0; i < adjacencies.Count; i++)
                    {
                        Block adjacentBlock = block.Connections[i].GetNextParent(block) as Block;
                        // A null neighbour is an open end needing no plug; an enabled neighbour is
                        // on the route.
                        if (adjacentBlock != null && !adjacentBlock.Enabled)
                        {
                            Block adjacency     = adjacencies[i];
                            if (adjacency != null)
                            {
                                adjacency.Enabled = true;
                                AlignTo(adjacency, block, block.Connections[i]);
                            }
                        }
                    }
                }
            }

            Track.Deformer.Deform();
        }

        private void DestroyAppliedPathData()
        {
            if(_currentlyAppliedRaceData != null)
            {
                _currentlyAppliedRaceData.Delete();
                _currentlyAppliedRaceData = null;
            }
        }

        protected override void OnTrackPreDeform(DeformContext context)
        {
            base.OnTrackPreDeform(context);

            // In the editor, plugs are disabled before the first deform so they stay hidden until
            // a route enables them.
            if (TrackTools.EditorMode && Track.Deformer != null && !Track.Deformer.Deformed)
            {
                foreach(Block adjacency in _pluggingBlocks)
                {
                    adjacency.Enabled = false;
                }
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // The post-deform handler is registered only in play mode, where RuntimeApplyBlocks
            // fills the queues; OnDestroy unregisters it under the same condition.
            if(!TrackTools.EditorMode)
            {
                TrackDeformer.PostDeformBlocksEvent += TrackPostDeformBlocks;
            }
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            _pluggingModel = null;
            _pluggingBlocks = null;
            _adjacencies = null;
            _removeLinks = null;
            _addLinks = null;
            _swaps = null;
            _currentlyAppliedRaceData = null;

            if(!TrackTools.EditorMode)
            {
                TrackDeformer.PostDeformBlocksEvent -= TrackPostDeformBlocks;
            }
        }

        /// <summary>
        /// The event is static, so deforms of other tracks are ignored. Replays the queued link
        /// removals, then additions, then in each merger topology replaces every hidden neighbour
        /// with its plug.
        /// </summary>
        private void TrackPostDeformBlocks(Track track, DeformContext context)
        {
            if (track != Track)
            {
                return;
            }
            foreach(KeyValuePair<Block, Block> pair in _removeLinks)
            {
                track.BlockLinkGraph.RemoveLink(pair.Key, pair.Value);
            }
            foreach(KeyValuePair<Block, Block> pair in _addLinks)
            {
                track.BlockLinkGraph.AddLink(pair.Key, pair.Value);
            }

            foreach(NodeLinkList<Block> linkBlocks in track.BlocksMerger.Topologies)
            {
                for(int i=0;i<linkBlocks.Count;i++)
                {
                    Block adjacency;
                    if(_swaps.TryGetValue(linkBlocks[i], out adjacency))
                    {
                        linkBlocks[i] = adjacency;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a two-node block at the origin, gives it the plug model and leaves it disabled
        /// until a route uses it.
        /// </summary>
        private Block CreateNewPluggin()
        {
            Block adjacency = AddBlock(Vector3.zero);
            adjacency.RefModel.CopyFrom(AssetRef.FromAsset<GameObject>(_pluggingModel));
            adjacency.Create(true, false);
            adjacency.Enabled = false;
            return adjacency;
        }

        /// <summary>
        /// Walks a junction's connections by index: an exit with no neighbour destroys any stored
        /// plug and leaves null there; an exit with a neighbour gets a new plug appended when the
        /// list is too short, a fresh plug when the stored one is null or out of the graph, or its
        /// model reloaded when the stored plug has lost its asset.
        /// </summary>
        private void TryCreatePlugginBlocks(Block block, List<Block> adjacencies)
        {
            for (int i = 0; i < block.Connections.Count; i++)
            {
                if (block.Connections[i].GetNextParent(block) == null)
                {
                    if(i < adjacencies.Count)
                    {
                        Block adjacency = adjacencies[i];
                        if(adjacency != null)
                        {
                            _pluggingBlocks.Remove(adjacency);
                            if (adjacency.Graph != null)
                            {
                                RemoveBlock(adjacency);
                            }
                            adjacencies[i] = null;
                        }
                    }
                    continue;
                }

                if (i >= adjacencies.Count)
                {
                    Block newPluggin = CreateNewPluggin();
                    _pluggingBlocks.Add(newPluggin);
                    adjacencies.Add(newPluggin);
                }
                else
                {
                    Block existingPluggin = adjacencies[i];
                    if(existingPluggin == null || existingPluggin.Graph == null)
                    {
                        if(existingPluggin != null && existingPluggin.Graph==null)
                        {
                            _pluggingBlocks.Remove(existingPluggin);
                        }
                        existingPluggin = CreateNewPluggin();
                        _pluggingBlocks.Add(existingPluggin);
                        adjacencies[i] = existingPluggin;
                    }
                    else if (existingPluggin.RefModel.Asset == null)
                    {
                        existingPluggin.RefModel.CopyFrom(AssetRef.FromAsset<GameObject>(_pluggingModel));
                        existingPluggin.Create(true, false);
                    }
                }
            }
        }

        private void RemoveAdjacencies(Block block)
        {
            List<Block> adjacencies;
            if (_adjacencies.TryGetValue(block, out adjacencies))
            {
                for(int i=0;i<adjacencies.Count;i++)
                {
                    Block adjacency = adjacencies[i];
                    if(adjacency!=null)
                    {
                        _pluggingBlocks.Remove(adjacency);
                        RemoveBlock(adjacency);
                    }
                }
                _adjacencies.Remove(block);
            }
        }

        /// <summary>
        /// Three or more connections make a junction; plug blocks are excluded even if they
        /// qualify.
        /// </summary>
        private bool IsJunction(Block block)
        {
            return block.Connections.Count >= 3 && !_pluggingBlocks.Contains(block);
        }

        /// <summary>
        /// Adds two spline nodes at the same position and lets the block factory build a block
        /// between them.
        /// </summary>
        private Block AddBlock(Vector3 position)
        {
            RoadNode newNode1 = new RoadNode();
            RoadNode newNode2 = new RoadNode();

            newNode1.Position = position;
            newNode2.Position = position;

            Track.BlockSplineGraph.AddNode(newNode1);
            Track.BlockSplineGraph.AddNode(newNode2);

            return Track.BlockFactory.AddBlock(newNode1, newNode2);
        }

        /// <summary>
        /// Places the plug's source node on the junction exit: forward is the negated tangent of
        /// the junction's arc at that node, taken from TangentIn or TangentOut by which end the
        /// node is, and the plug is transformed by that frame times the inverse of its source
        /// node's current matrix.
        /// </summary>
        private void AlignTo(Block adjacency, Block junction, RoadNode node)
        {
            RoadArc arc             = node.GetFirstArcInParent(junction);
            Vector3 forward  = -(arc.SourceNode == node ? arc.TangentIn : arc.TangentOut).normalized;

            Matrix4x4 junctionMatrix        = Matrix4x4.TRS(node.Position, Quaternion.LookRotation(forward), Vector3.one);

            if (adjacency.Connections.Count > 0)
            {
                Matrix4x4 adjacencyOffsetBasedInitialMatrix = junctionMatrix * adjacency.SourceNode.Matrix.inverse;
                adjacency.SourceNode.Transform(adjacencyOffsetBasedInitialMatrix, true);
            }
            else
            {
                Logger.LogError(this.GetType().Name, string.Format("Issue while trying to AlignTo an adjacency to a path block ({0}). The adjacent block ({1}) has no connection defined !", arc.GetParent().Index, adjacency.Index));
            }
        }

        /// <summary>
        /// Detaches the block from its graph if it is still in one, then destroys its GameObject
        /// immediately.
        /// </summary>
        private void RemoveBlock(Block block)
        {
            if(block.Graph!=null)
            {
                BlockGraphUpdater updater = new BlockGraphUpdater(block);
                updater.RemoveBlock();
            }

            if(block.GameObject != null)
            {
                GameObject.DestroyImmediate(block.GameObject);
            }
        }

        /// <summary>
        /// For each connection index with a stored plug that leads to a disabled neighbour, swaps
        /// that neighbour with its plug; plugs with no connections are skipped.
        /// </summary>
        private void ApplyAdjacentBlocks(Block block)
        {
            if (!_adjacencies.TryGetValue(block, out var adjacencies))
            {
                return;
            }

            for (int i                  = 0; i < block.Connections.Count; i++)
            {
                if (i < adjacencies.Count)
                {
                    RoadNode node       = block.Connections[i];
                    if (node.GetNextParent(block) is Block adjacentBlock && !adjacentBlock.Enabled)
                    {
                        Block adjacency = adjacencies[i];
                        if (adjacency != null && adjacency.Connections.Count !=0)
                        {
                            ApplyAdjacentBlocks(block, node, adjacentBlock, adjacency);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues the link change (junction to neighbour removed, junction to plug added) and the
        /// merger swap, then exchanges connections, road arcs and unique IDs so the plug takes the
        /// neighbour's place at the junction.
        /// </summary>
        private void ApplyAdjacentBlocks(Block block, RoadNode node, Block adjacentBlock, Block adjacency)
        {
            _removeLinks.Add(new KeyValuePair<Block, Block>(block, adjacentBlock));

            _addLinks.Add(new KeyValuePair<Block, Block>(block, adjacency));

            _swaps.Add(adjacentBlock, adjacency);

            List<RoadNode> swapConnections = adjacentBlock.Connections;
            adjacentBlock.Connections = adjacency.Connections;
            adjacency.Connections = swapConnections;

            ArcList<RoadArc> swapRoadArcs = adjacentBlock.RoadArcs;
            adjacentBlock.RoadArcs = adjacency.RoadArcs;
            adjacency.RoadArcs = swapRoadArcs;

            uint swapUniqueId = adjacentBlock.UniqueId;
            adjacentBlock.UniqueId = adjacency.UniqueId;
            adjacency.UniqueId = swapUniqueId;

            // The plug becomes the visible block and the neighbour is hidden.
            adjacency.Enabled = true;
            adjacentBlock.Enabled = false;

            // After the swap each arc list is re-parented to the block that now owns it.
            foreach(RoadArc roadArc in adjacentBlock.RoadArcs)
            {
                roadArc.SetParent(adjacentBlock);
            }

            foreach(RoadArc roadArc in adjacency.RoadArcs)
            {
                roadArc.SetParent(adjacency);
            }

            // Copies the plug's spline tangents and end node positions onto the neighbour's spline
            // arc.
            adjacentBlock.SplineArc.SetTangentIn(adjacency.SplineArc.TangentIn, false);
            adjacentBlock.SplineArc.SetTangentOut(adjacency.SplineArc.TangentOut, false);

            adjacentBlock.SplineArc.SourceNode.SetPosition(adjacency.SplineArc.SourceNode.Position, false);
            adjacentBlock.SplineArc.TargetNode.SetPosition(adjacency.SplineArc.TargetNode.Position, false);

            // If the plug's spline ends on the junction node, the arc is reversed and its first
            // two connections swapped together, keeping connection order matched to arc direction.
            if(adjacency.SplineArc.TargetNode == node)
            {
                adjacency.SplineArc.Reverse();
                RoadNode swapNode = adjacency.Connections[0];
                adjacency.Connections[0] = adjacency.Connections[1];
                adjacency.Connections[1] = swapNode;
            }
        }

        /// <summary>
        /// Block owning the node's first arc, or null for a node with no arcs.
        /// </summary>
        private Block GetFirstBlock(RoadNode node)
        {
            if(node.Arcs.Count==0)
            {
                return null;
            }
            return node.Arcs[0].GetParent();
        }

        /// <summary>
        /// Splits node in two, falling back to a clone added to the spline graph when the split
        /// returns null; the outputs say which node stays with block (the one whose first arc
        /// belongs to it) and which goes to the other side.
        /// </summary>
        private void Split(RoadNode node, Block block, out RoadNode blockNode, out RoadNode adjacentBlockNode)
        {
            RoadNode newNode            = node.Graph.Split(node, null, false);
            if (newNode == null)
            {
                newNode                 = node.Clone();
                Track.BlockSplineGraph.AddNode(newNode);
            }

            if (GetFirstBlock(node) == block)
            {
                blockNode               = node;
                adjacentBlockNode       = newNode;
            }
            else
            {
                blockNode               = newNode;
                adjacentBlockNode       = node;
            }
        }

        /// <summary>
        /// Aligns sourceNode onto targetNode before welding the two in targetNode's graph.
        /// </summary>
        private void Weld(RoadNode sourceNode, RoadNode targetNode)
        {
            sourceNode.AlignTo(targetNode);
            targetNode.Graph.Weld(sourceNode, targetNode, false);
        }
    }

}
