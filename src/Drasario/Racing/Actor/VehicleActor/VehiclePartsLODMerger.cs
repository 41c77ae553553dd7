/*
 * Holds a serializable material, texture and bump map triple, and maps a GameObject's renderers by
 * LOD index. GetRenderersByLODs takes the renderers of each LOD from a LODGroup when one is
 * present. Otherwise it places every MeshRenderer found under index 0.
 */
using System.Collections.Generic;

using UnityEngine;

using Drasario.Common;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// A serializable triple of material, main texture and bump map; each field is exposed through
    /// a read-write property.
    /// </summary>
    [System.Serializable]
    public class MaterialTexturePair : IDeletable
    {
        [SerializeField]
        private Material _material;
        public Material Material { get { return _material; } set { _material = value; } }

        [SerializeField]
        private Texture2D _texture;
        public Texture2D Texture { get { return _texture; } set { _texture = value; } }

        [SerializeField]
        private Texture2D _bumpMap;
        public Texture2D BumpMap { get { return _bumpMap; } set { _bumpMap = value; } }

        /// <summary>
        /// Drops the references only; the assets themselves are not destroyed.
        /// </summary>
        public void Delete()
        {
            _material = null;
            _texture = null;
            _bumpMap = null;
        }
    }

    public static class VehiclePartsLODMerger
    {
        #region ___Multiple LOD Merger___
        /// <summary>
        /// Gets the renderers by lo ds.
        /// </summary>
        /// <returns>The renderers by lo ds.</returns>
        /// <param name="gameObject">Game object.</param>
        public static Dictionary<int, Renderer[]> GetRenderersByLODs(GameObject gameObject)
        {
            Dictionary<int, Renderer[]> renderersByLodIndex = new Dictionary<int, Renderer[]>();

            // With a LODGroup, index i maps to the renderers of its i-th LOD in group order.
            LODGroup lodGroup = gameObject.GetComponentNoAlloc<LODGroup>();
            if (lodGroup != null)
            {
                LOD[] lods = lodGroup.GetLODs();
                int count = lodGroup.lodCount;
                for (int i = 0; i < count; i++)
                {
                    renderersByLodIndex.Add(i, lods[i].renderers);
                }
            }
            else
            {
                List<MeshRenderer> allMeshRenderers = new List<MeshRenderer>(8);
                // Example: without a LODGroup and with three MeshRenderers found, the result is
                // {0: those three}; other renderer types are not collected.
                gameObject.transform.GetComponentsInChildrenExclusively<MeshRenderer>(ref allMeshRenderers);
                renderersByLodIndex.Add(0, allMeshRenderers.ToArray());
            }

            return renderersByLodIndex;
        }
        #endregion
    }

}
