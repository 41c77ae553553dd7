/*
 * When a scene loads in the editor outside Play mode, copies the lightmap index and scale-offset
 * of each LOD group's first LOD0 renderer onto the renderers of its other LODs. The singleton also
 * exposes serialized visual roots and a collision root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.InstanceTrack
{
    [ExecuteInEditMode]
    public class InstanceTrack : Singleton<InstanceTrack>
    {
        [SerializeField]
        private List<Transform> _visualRoots;
        [SerializeField]
        private Transform _collisionRoot;

        public List<Transform> VisualRoots => _visualRoots;

        public Transform CollisionRoot => _collisionRoot;

        private void Start()
        {
            // [ExecuteInEditMode] lets Start run in the editor; this check limits the lightmap
            // copy to that case.
            if (Application.isPlaying == false)
            {
                InitLODLightmap();
            }
        }

        /// <summary>
        /// The lightmapScaleOffset of LOD is not saved, so need re assign it.
        /// </summary>
        private void InitLODLightmap()
        {
            LODGroup[] lodGroups = FindObjectsOfType<LODGroup>();
            foreach (LODGroup lodGroup in lodGroups)
            {
                LOD[] lods = lodGroup.GetLODs();
                // Groups with an empty LOD0 are skipped, and only LOD0's first renderer serves as
                // the source.
                if (lods[0].renderers.Length == 0)
                {
                    continue;
                }
                MeshRenderer lod0Renderer = lods[0].renderers[0] as MeshRenderer;
                if (lod0Renderer == null)
                {
                    continue;
                }
                int lod0LightmapIndex = lod0Renderer.lightmapIndex;
                Vector4 lod0LightmapScaleOffset = lod0Renderer.lightmapScaleOffset;
                // Starts at 1 because LOD0 is the source; with three LODs, only LODs 1 and 2 are
                // changed.
                for(int i = 1; i < lods.Length; ++i)
                {
                    SetupLODRenderers(lods, lod0LightmapIndex, lod0LightmapScaleOffset, i);
                }
            }
        }

        private void SetupLODRenderers(LOD[] lods, int lightmapIndex, Vector4 lightmapScaleOffset, int lodIndex)
        {
            int renderrCount = lods[lodIndex].renderers.Length;
            for(int i=0;i<renderrCount;++i)
            {
                MeshRenderer meshRenderer = (MeshRenderer)lods[lodIndex].renderers[i];
                // Every renderer of the level gets the same index and offset, so it samples LOD0's
                // lightmap region.
                meshRenderer.lightmapIndex = lightmapIndex;
                meshRenderer.lightmapScaleOffset = lightmapScaleOffset;
            }
        }
    }
}
