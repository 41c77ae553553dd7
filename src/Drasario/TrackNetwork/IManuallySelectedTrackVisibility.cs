/*
 * Chooses which trunks (groups of merged blocks, indexed by root mesh) count as visible from a
 * camera: the trunk holding the camera's nearest block, plus the trunks listed for it in a
 * serialized association table. Update writes this choice into per-trunk flags that
 * FillWithVisibleBlocks and FillBillboardVisibleBlocks read. PrepareCameraVisibility writes the
 * same choice into a hash set, and IsRootMeshVisible reads that set. Locating the camera uses
 * per-block bounds, which are recomputed whenever a block raises its static deform event and are
 * stretched vertically.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Unity.Profiling;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public abstract class IManuallySelectedTrackVisibility : TrackVisibility, ICameraVisibilitySource
    {
        /// <summary>
        /// Slices per Bezier segment passed to NearestSpline.GetNearest when searching the
        /// candidate road arcs for the camera's nearest point.
        /// </summary>
        private static readonly int BezierSliceCount = 3;

        /// <summary>
        /// Serialized table where entry i lists the trunks to show alongside trunk i; its Count is
        /// the upper bound for a valid nearest-trunk index.
        /// </summary>
        [DtdSerializeField]
        protected TrunkToTrunksAssociations _trunkToTrunksAssociations;

        /// <summary>
        /// Bounds.Expand grows the total size, so each block's box gains 500 units above and 500
        /// below while X and Z stay unchanged; a camera high above a block still falls inside its
        /// box.
        /// </summary>
        private static readonly Vector3 BlockBoundsDelta = new Vector3(0.0f, 1000.0f, 0.0f);

        /// <summary>
        /// Per-block bounds indexed by Block.Index, allocated in Initialize with zero-size entries
        /// and filled as blocks deform; null before Initialize and after OnDestroy, which sends
        /// UpdateCameraLocation straight to the base lookup.
        /// </summary>
        private Bounds[] _blocksBounds;
        /// <summary>
        /// Block indices per trunk, aligned with BlocksMerger.Topologies when built by
        /// InitializeBlocksInTrunks.
        /// </summary>
        protected List<int[]> _blocksInTrunks;
        /// <summary>
        /// One visibility flag per trunk, rewritten on each Update: all are cleared, then the
        /// nearest trunk and its associated trunks are set.
        /// </summary>
        protected bool[] _trunkActivationStates;
        /// <summary>
        /// Scratch list reused on each UpdateCameraLocation for the road arcs of every block whose
        /// bounds contain the camera.
        /// </summary>
        protected List<ArcList<RoadArc>> _containingCameraBlocks;

        public TrunkToTrunksAssociations TrunkToTrunksAssociations
        {
            get
            {
                return _trunkToTrunksAssociations;
            }
        }

        public IManuallySelectedTrackVisibility()
        {
            _trunkToTrunksAssociations = new TrunkToTrunksAssociations();
            _trunkActivationStates = new bool[0];
            _blocksInTrunks = new List<int[]>();
        }

        public override void Initialize()
        {
            base.Initialize();

            int blockCount = Track.Blocks.Count;
            _blocksBounds = new Bounds[blockCount];

            // Removing before adding keeps a single subscription if Initialize runs more than
            // once.
            Block.PostDeformEvent -= OnPostDeformBlock;
            Block.PostDeformEvent += OnPostDeformBlock;
        }

        protected override void OnDestroy()
        {
            _blocksBounds = null;

            // The event is static, so without this it would keep calling into this instance after
            // its bounds array is set to null.
            Block.PostDeformEvent -= OnPostDeformBlock;

            base.OnDestroy();
        }

        private void OnPostDeformBlock(Block block, DeformContext context) => ComputeBlockBounds(block);

        /// <summary>
        /// The trunk index is the merged root mesh index; a block index that BlocksMerger rejects
        /// gives -1.
        /// </summary>
        public int GetTrunkIndexFromBlockIndex(int blockIndex)
        {
            if (!Track.BlocksMerger.IsBlockIndexValid(blockIndex))
            {
                return -1;
            }
            return Track.BlocksMerger.GetRootMeshIndex(blockIndex);
        }

        /// <summary>
        /// Appends to the caller's list rather than replacing its contents.
        /// </summary>
        public void FillWithBlocksInTrunk(int trunkIndex, ref List<int> blocks)
        {
            blocks.AddRange(_blocksInTrunks[trunkIndex]);
        }

        public void FillWithVisibleTrunks(ref List<int> visibleTrunks)
        {
            var numTrunks = _trunkActivationStates.Length;
            for (var index = 0; index < numTrunks; index++)
            {
                if (_trunkActivationStates[index])
                {
                    visibleTrunks.Add(index);
                }
            }
        }

        /// <summary>
        /// Only the first Associations.Count trunks are checked, so flags beyond the association
        /// table add no blocks.
        /// </summary>
        public void FillWithVisibleBlocks(HashSet<int> visibleBlocks)
        {
            var numActiveTrunks = _trunkToTrunksAssociations.Associations.Count;
            for (var index = 0; index < numActiveTrunks; index++)
            {
                if (_trunkActivationStates[index])
                {
                    visibleBlocks.UnionWithNoAlloc(_blocksInTrunks[index]);
                }
            }
        }

        /// <summary>
        /// The base call refreshes CameraNearestBlockIndex, and the flags are cleared before the
        /// lookup, so when no nearest trunk is found every trunk ends up hidden.
        /// </summary>
        public override void Update(int cameraInstanceId, Vector3 position, Vector3 forward)
        {
            using (new ProfilerMarker("ManuallySelectedTrackVisibility.Update").Auto())
            {
                base.Update(cameraInstanceId, position, forward);

                DisableAllTrunks();

                int nearestTrunkIndex = GetNearestTrunkIndexFromBlock(CameraNearestBlockIndex);
                if (nearestTrunkIndex < 0)
                {
                    return;
                }

                EnableTrunksRegardingNearestTrunkFromCamera(nearestTrunkIndex);
            };
        }

        protected void DisableAllTrunks()
        {
            int numAssociatedTrunks = _trunkActivationStates.Length;
            for (int i = 0; i < numAssociatedTrunks; i++)
            {
                _trunkActivationStates[i] = false;
            }
        }

        /// <summary>
        /// Returns the block's trunk only when the association table exists and has an entry for
        /// that trunk; otherwise it returns -1 and callers enable nothing.
        /// </summary>
        protected int GetNearestTrunkIndexFromBlock(int currentBlock)
        {
            if (_trunkToTrunksAssociations == null ||
                _trunkToTrunksAssociations.Associations == null)
            {
                return -1;
            }
            var trunkIndex = GetTrunkIndexFromBlockIndex(currentBlock);

            if (trunkIndex < 0 || trunkIndex >= _trunkToTrunksAssociations.Associations.Count)
            {
                return -1;
            }

            return trunkIndex;
        }

        /// <summary>
        /// Makes the same choice as Update, but into a caller-owned set, leaving the activation
        /// flags untouched. Example: the nearest block is in trunk 4, whose associations are {2,
        /// 5}, so the set becomes {4, 2, 5}.
        /// </summary>
        public void FillVisibleTrunksForCamera(int cameraInstanceId, Vector3 cameraPosition, HashSet<int> visibleTrunks)
        {
            visibleTrunks.Clear();
            UpdateCameraLocation(cameraInstanceId, cameraPosition);

            int nearestTrunkIndex = GetNearestTrunkIndexFromBlock(CameraNearestBlockIndex);
            if (nearestTrunkIndex < 0)
            {
                return;
            }

            visibleTrunks.Add(nearestTrunkIndex);
            TrunkToTrunksAssociations.AssociatedTrunks associatedTrunks = _trunkToTrunksAssociations.Associations[nearestTrunkIndex];
            int numAssociatedTrunks = associatedTrunks.TrunkIndices.Count;
            for (int i = 0; i < numAssociatedTrunks; i++)
            {
                visibleTrunks.Add(associatedTrunks.TrunkIndices[i]);
            }
        }

        /// <summary>
        /// trunkIndex must already be checked against Associations.Count; the associated indices
        /// are written without a range check.
        /// </summary>
        protected void EnableTrunksRegardingNearestTrunkFromCamera(int trunkIndex)
        {
            _trunkActivationStates[trunkIndex] = true;
            TrunkToTrunksAssociations.AssociatedTrunks associatedTrunks = _trunkToTrunksAssociations.Associations[trunkIndex];
            int numAssociatedTrunks = associatedTrunks.TrunkIndices.Count;
            for (int i = 0; i < numAssociatedTrunks; i++)
            {
                var otherTrunkIndex = associatedTrunks.TrunkIndices[i];
                _trunkActivationStates[otherTrunkIndex] = true;
            }
        }

        /// <summary>
        /// Narrows the nearest-spline search to the arcs of blocks whose expanded boxes contain the
        /// camera, and stores the result per camera id. It falls back to the base lookup when
        /// bounds are unallocated or no box contains the position.
        /// </summary>
        protected override void UpdateCameraLocation(int cameraInstanceId, Vector3 position)
        {
            using (new ProfilerMarker("IManuallySelectedTrackVisibility.UpdateCameraLocation").Auto())
            {
                if (_blocksBounds == null)
                {
                    base.UpdateCameraLocation(cameraInstanceId, position);
                    return;
                }

                _containingCameraBlocks.Clear();

                IndexedCollection<Block> blocks = Track.Blocks;
                int blockCount = blocks.Count;
                for (int i = 0; i < blockCount; i++)
                {
                    Bounds bounds = _blocksBounds[i];
                    if (bounds.Contains(position))
                    {
                        _containingCameraBlocks.Add(blocks[i].RoadArcs);
                    }
                }
                if (_containingCameraBlocks.Count == 0)
                {
                    base.UpdateCameraLocation(cameraInstanceId, position);
                    return;
                }

                _cameraLocation = NearestSpline.GetNearest(_track.RoadGraph, position, _containingCameraBlocks, BezierSliceCount);
                _locationTracker.Store(cameraInstanceId, _cameraLocation);
            }
        }

        /// <summary>
        /// Rebuilds the list in place, so entry i holds the Block.Index of each block in topology
        /// i, in topology order.
        /// </summary>
        protected void InitializeBlocksInTrunks(Track track, List<int[]> blocksInTrunks)
        {
            List<NodeLinkList<Block>> trunksBlocksTopologies = track.BlocksMerger.Topologies;
            int trunkCount = trunksBlocksTopologies.Count;

            blocksInTrunks.Clear();
            blocksInTrunks.Capacity = trunkCount;
            for (int i = 0; i < trunkCount; i++)
            {
                NodeLinkList<Block> blocks = trunksBlocksTopologies[i];
                int blockCount = blocks.Count;
                int[] blockIndices = new int[blockCount];
                for (int j = 0; j < blockCount; j++)
                {
                    blockIndices[j] = blocks[j].Index;
                }
                blocksInTrunks.Add(blockIndices);
            }
        }

        /// <summary>
        /// Runs on every deform, so the bounds follow the mesh; the vertical padding is applied
        /// again to each freshly computed box.
        /// </summary>
        private void ComputeBlockBounds(Block block)
        {
            int index = block.Index;
            _blocksBounds[index] = block.ComputeRootMeshBoundingBox();
            _blocksBounds[index].Expand(BlockBoundsDelta);
        }

        /// <summary>
        /// Always returns true; the set is shared by all cameras, so IsRootMeshVisible answers for
        /// the last camera prepared.
        /// </summary>
        public bool PrepareCameraVisibility(Camera camera)
        {
            FillVisibleTrunksForCamera(camera.GetInstanceID(), camera.transform.position, _preparedVisibleTrunks);
            return true;
        }

        private readonly HashSet<int> _preparedVisibleTrunks = new HashSet<int>();

        public bool IsRootMeshVisible(int rootMeshIndex)
        {
            return _preparedVisibleTrunks.Contains(rootMeshIndex);
        }

        /// <summary>
        /// Adds only the blocks of the camera's own nearest trunk, ignoring the association table,
        /// and uses the nearest block from the last location update.
        /// </summary>
        public void FillAdditionalRendererBlocks(HashSet<int> blocks)
        {
            int trunkIndex = GetTrunkIndexFromBlockIndex(CameraNearestBlockIndex);
            if (trunkIndex < 0 || trunkIndex >= _blocksInTrunks.Count)
            {
                return;
            }

            int[] blocksInTrunk = _blocksInTrunks[trunkIndex];
            for (int i = 0; i < blocksInTrunk.Length; i++)
            {
                blocks.Add(blocksInTrunk[i]);
            }
        }

        /// <summary>
        /// Billboard visibility follows the trunk flags left by the last Update.
        /// </summary>
        public void FillBillboardVisibleBlocks(HashSet<int> blocks)
        {
            FillWithVisibleBlocks(blocks);
        }
    }
}
