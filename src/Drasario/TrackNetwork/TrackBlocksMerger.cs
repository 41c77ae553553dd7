/*
 * Groups a track's blocks into mesh groups and merges each group into one child of a MergedBlocks
 * object, or leaves blocks unmerged in editor mode unless merging is forced. CreateTopology must
 * run before the roots are built or blocks merged, since the topology decides how many root
 * children exist and which blocks go into each; root child t matches topology entry t. Per-block
 * lookups then map a block index to its root mesh and sub-block index, and colliders are built
 * once merging ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Dtd;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Unity.Profiling;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    [System.Serializable]
    public class TrackBlocksMerger : TrackPartComponent
    {
        [DtdSerializeField]
        private bool _forceBlockMerge = false;

        private static readonly string MergedBlocksName = "MergedBlocks";

        /// <summary>
        /// Holds per-block root mesh indexes and sub-block indexes, indexed by block index, plus
        /// one block list per mesh group.
        /// </summary>
        private Topology _topology;

        [DtdSerializeField]
        private int _mergeBlocksCount = 4;
        private UnityEngine.Transform _mergedBlocksRoot;

        private UndirectedDepthFirstSearchTopologyCreator _topologyCreator;

        public TrackBlocksMerger()
        {
            // Empty lists make IsBlockIndexValid return false and RootMeshCount zero until a
            // topology is built.
            _topology.rootMeshIndexs = new List<int>();
            _topology.subBlockIndexs = new List<int>();

            _topology.topologies = new List<NodeLinkList<Block>>();

            _topologyCreator = new UndirectedDepthFirstSearchTopologyCreator();
        }

        public List<NodeLinkList<Block>> Topologies
        {
            get
            {
                return _topology.topologies;
            }
        }

        /// <summary>
        /// One root mesh per topology entry, which is also how many children
        /// CreateMergedBlocksRootMeshes makes.
        /// </summary>
        public int RootMeshCount { get { return _topology.topologies.Count; } }

        [ShowInDebug]
        public bool ForceBlockMerge { get { return _forceBlockMerge; } set { _forceBlockMerge = value; } }

        [HideInInspector]
        public Transform MergedBlocks
        {
            get
            {
                // The name lookup repeats while the cache is null, which includes a destroyed
                // transform, and can still return null if no such child exists.
                if (_mergedBlocksRoot == null)
                {
                    _mergedBlocksRoot = _track.Transform.Find(MergedBlocksName);
                }

                return _mergedBlocksRoot;
            }
        }

        /// <summary>
        /// Merging is on outside editor mode, and in editor mode only when forced.
        /// </summary>
        public bool MergeBlocksEnabled { get { return !TrackTools.EditorMode || _forceBlockMerge; } }

        [ShowInDebug]
        public int MergeBlocksCount
        {
            get
            {
                return _mergeBlocksCount;
            }
            set
            {
                _mergeBlocksCount = value;
            }
        }

        [HideInInspector]
        public Transform RootBlockMeshes
        {
            get
            {
                // With merging off, block objects sit directly under the track transform.
                return MergeBlocksEnabled ? MergedBlocks : _track.Transform;
            }
        }

        public bool IsBlockIndexValid(int blockIndex)
        {
            return blockIndex >= 0 && blockIndex < _topology.rootMeshIndexs.Count;
        }

        public int GetRootMeshIndex(int blockIndex)
        {
            return _topology.rootMeshIndexs[blockIndex];
        }

        public int GetSubBlockIndex(int blockIndex)
        {
            return _topology.subBlockIndexs[blockIndex];
        }

        public GameObject GetBlockRootMesh(int blockIndex)
        {
            if (MergeBlocksEnabled)
            {
                // Returns the merged object holding the block, not the block's own object: if
                // block 7 has root mesh index 2, the result is child 2 of MergedBlocks.
                return GetRootGameObject(GetRootMeshIndex(blockIndex));
            }
            else
            {
                return _track.Blocks[blockIndex].GameObject;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _topology.topologies = null;
            _mergedBlocksRoot = null;
        }

        public GameObject GetRootGameObject(int rootIndex)
        {
            // Relies on child order matching topology order; an index outside the child range
            // fails.
            return RootBlockMeshes.transform.GetChild(rootIndex).gameObject;
        }

        public void CreateTopology()
        {
            // The group size must be set before Create, which rebuilds _topology in place.
            _topologyCreator.BlockCountPerMeshGroup = _mergeBlocksCount;
            _topologyCreator.Create(_track.Blocks, ref _topology);
        }

        // Merge the sub-blocks into the root blocks and create a merged GameObject   
        public IEnumerator MergeBlocks(DeformContext context, bool blocksAreadyInitialized = false)
        {
            // Roots are rebuilt first, even when streaming, so root indexes exist before any group
            // is merged.
            CreateMergedBlocksRootMeshes();

            if (context.Streaming)
            {
                _track.MeshColliders.Create();
                yield break;
            }

            // One list is reused for every group.
            NodeLinkList<Block> blocks = new NodeLinkList<Block>();

            for (int t = 0; t < _topology.topologies.Count; t++)
            {
                _track.Deformer.GetEnabledBlocks(_topology.topologies[t], blocks);

                // A group's deformation finishes before it is merged into root child t.
                yield return BlockListDeformer.Deform(Track, blocks, context, blocksAreadyInitialized);

                using var s = new ProfilerMarker(nameof(TrackBlocksMerger) + ".MergeBlocks").Auto();

                MergeBlocks(blocks, GetRootGameObject(t), context);
                // Clearing after each group keeps mesh data from only one group at a time.
                context.MeshData.Clear(false);
            }

            // Collection and unloading of unused assets run once after all groups, before
            // colliders.
            System.GC.Collect();

            yield return Resources.UnloadUnusedAssets();

            yield return _track.MeshColliders.Create();

            blocks = null;
        }

        private void CreateMergedBlocksRootMeshes()
        {
            GameObject mergedBlocksRoot = null;
            Transform mergedBlocksRootTransform = MergedBlocks;

            // Create root 
            if (mergedBlocksRootTransform == null)
            {
                mergedBlocksRoot = new GameObject();
                mergedBlocksRoot.isStatic = true;
                mergedBlocksRoot.transform.parent = _track.Transform;
                mergedBlocksRoot.name = MergedBlocksName;
            }
            else
            {
                mergedBlocksRoot = mergedBlocksRootTransform.gameObject;
                // An existing root keeps its object but loses all children, so repeated merges do
                // not stack duplicate roots.
                mergedBlocksRootTransform.DestroyChildren();
            }

            // Create core meshes
            for (int r = 0; r < RootMeshCount; r++)
            {
                GameObject block = new GameObject();
                block.isStatic = true;
                if (_track.Streaming.Active)
                {
                    // While streaming is active the new roots start inactive.
                    block.SetActive(false);
                }
                // Names are set only in debug builds or the editor.
                if (UnityEngine.Debug.isDebugBuild || UnityEngine.Application.isEditor)
                {
                    block.name = "MergedBlock " + r;
                }
                block.tag = Common.DontSave.TagName;
                block.transform.parent = mergedBlocksRoot.transform;
            }
        }

        public void MergeBlocks(NodeLinkCollection<Block> blocks, GameObject parent, DeformContext context)
        {
            // A fresh operation is built per group, fed the group's instances, merged group by
            // group, and only then gets its materials, since ApplyMaterials reads the merged
            // meshes.
            BlockMergeMeshesOperations mergeOperation = new BlockMergeMeshesOperations();
            mergeOperation.GenerateName = UnityEngine.Debug.isDebugBuild || UnityEngine.Application.isEditor;
            mergeOperation.UploadMeshDataNoLongerReadable = true;

            MergeBlocks(mergeOperation, blocks, parent, context);

            for (var g = 0; g < mergeOperation.MergeGroupCount; ++g)
            {
                mergeOperation.MergeGroup(g);
            }

            mergeOperation.ApplyMaterials();
        }

        /// <summary>
        /// Adds each mergeable renderer of the given blocks; non-mergeable models, animated models
        /// while animations are enabled, and instances without renderer data are skipped.
        /// </summary>
        public void MergeBlocks(BlockMergeMeshesOperations mergeOperation, NodeLinkCollection<Block> blocks, GameObject parent, DeformContext context)
        {
            mergeOperation.RootObject = parent;
            mergeOperation.IgnoreTangents = Drasario.TrackCommon.TrackPlugin.Proxy.IgnoreMeshTangents;

            for (var b = 0; b < blocks.Count; ++b)
            {
                Block block = blocks[b];
                if (mergeOperation.GenerateName)
                {
                    // The name grows by each block name plus an underscore: starting empty, blocks
                    // A and B give "A_B_".
                    mergeOperation.MergeName = mergeOperation.MergeName + block.Name + "_";
                }

                var instanceCount = block.Instances.Count;
                for (int m = 0; m < instanceCount; ++m)
                {
                    BlockInstance instance = block.Instances[m];

                    if (!instance.Model.Mergeable)
                    {
                        continue;
                    }

                    if (instance.Model.Animated && AnimationPivotDeformer.AnimationsEnabled)
                    {
                        continue;
                    }

                    MeshRendererData meshRendererData = instance.MeshRendererData;
                    if (meshRendererData == null)
                    {
                        continue;
                    }

                    if (instance.Model.Renderer != null)
                    {
                        // Copies the model renderer's shadow mode, which matters because the
                        // operation does not ignore shadow casting modes.
                        meshRendererData.ShadowCastingMode = instance.Model.Renderer.shadowCastingMode;
                    }

                    // When the context merges this track, instances go in with the block's world
                    // matrix; otherwise with identity, leaving their vertices untransformed.
                    if (context.MergeBlock(_track))
                    {
                        mergeOperation.AddMeshRenderer(meshRendererData, block.Transform.localToWorldMatrix);
                    }
                    else
                    {
                        mergeOperation.AddMeshRenderer(meshRendererData, UnityEngine.Matrix4x4.identity);
                    }
                }
            }
        }
    }
}
