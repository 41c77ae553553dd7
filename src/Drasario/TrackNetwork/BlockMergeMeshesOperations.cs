/*
 * Configures mesh merging for track blocks so that children are kept, lightmaps are not merged and
 * shadow casting modes are respected. Each merged object is created by BlockDeformer, optionally
 * takes the accumulated merge name, and is handed with its material to any PostMergeEvent handler.
 * After merging, ApplyMaterials walks the merged meshes and reapplies block materials for the
 * current track.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.RoadGraph;
using Unity.Profiling;

namespace Drasario.TrackNetwork
{
    public class BlockMergeMeshesOperations : MergeMeshesOperation<Track>
    {
        protected static System.Action<GameObject, Material> _postMergeEvent;
        /// <summary>
        /// Adding first removes the handler, so subscribing the same handler twice still gives one
        /// call per merged object.
        /// </summary>
        public static event System.Action<GameObject, Material> PostMergeEvent { add { _postMergeEvent -= value; _postMergeEvent += value; } remove { _postMergeEvent -= value; } }

        private string _mergeName = string.Empty;
        public string MergeName { get { return _mergeName; } set { _mergeName = value; } }

        public BlockMergeMeshesOperations() : base(new MemoryOptimizedSubmeshCombineDataExtractorWithJob(), CreateMergeConfig())
        {
            DestroyChildren = false;
            DontMergeLightmap = true;
            IgnoreShadowCastingMode = false;
        }

        private static IMergeConfiguration CreateMergeConfig()
        {
            DefaultMergeConfiguration config = ScriptableObject.CreateInstance<DefaultMergeConfiguration>();
            config.MergeLightmap = false;
            config.IgnoreShadowCastingMode = false;
            return config;
        }

        private MaterialArrayCache _materialArrayCache = new MaterialArrayCache();

        public void ApplyMaterials()
        {
            using ProfilerMarker.AutoScope s = new ProfilerMarker(nameof(BlockMergeMeshesOperations) + "." + nameof(ApplyMaterials)).Auto();

            foreach (GameObject item in MergedMeshes)
            {
                MeshRenderer meshRenderer = item.GetComponentNoAlloc<MeshRenderer>();
                // Material arrays come through a cache that lives as long as this operation.
                Material[] materials = _materialArrayCache.GetMaterials(meshRenderer);
                // Passes the renderer's own lightmap index together with a (1,1,0,0) vector.
                Block.ApplyMaterials(Track.Current, materials, new Vector4(1, 1, 0, 0), meshRenderer.lightmapIndex, meshRenderer, null, 0);
            }
        }

        protected override GameObject CreateNewGameObject(Material material)
        {
            GameObject go = BlockDeformer.CreateNewGameObject();

            if (GenerateName)
            {
                // The name is built up by TrackBlocksMerger from the block names of the group.
                go.name = _mergeName;
            }

            if (_postMergeEvent != null)
            {
                _postMergeEvent(go, material);
            }

            return go;
        }
    }
}
