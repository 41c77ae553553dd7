/*
 * Gathers mesh pieces that share a material name into one group destined for a single merged mesh,
 * keeping running totals of vertices and indices. The Material setter caches the name from
 * MaterialsNames.Get, and CanMerge compares names rather than Material references, so different
 * instances with the same name can share a group. Callers are expected to call CanMerge before
 * AddInstance, because AddInstance adds without checking the limits. Reset implements IResetable
 * so a group can be reused from a pool.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Common
{
    public class CombineGroup : IResetable
    {
        public Material Material
        {
            get { return _material; }

            set
            {
                _material = value;
                _materialName = MaterialsNames.Get(value);
            }
        }

        public string MaterialName
        {
            get { return _materialName; }
        }

        public List<MeshCombineData> Combines
        {
            get { return _combines; }
        }

        public int VertexCount
        {
            get { return _vertexCount; }
        }

        public int LightmapIndex
        {
            get { return _lightmapIndex; }
            set { _lightmapIndex = value; }
        }

        public UnityEngine.Rendering.ShadowCastingMode ShadowCastingMode
        {
            get { return _shadowCastingMode; }
            set { _shadowCastingMode = value; }
        }

        public IMergeTransferedDataContainer DataToTransfer
        {
            get { return _dataToTransfer; }
            set { _dataToTransfer = value; }
        }

        public CombineGroup()
        {
            _combines = new List<MeshCombineData>();
        }

        /// <summary>
        /// Resets every contained combine before clearing the list; ShadowCastingMode and
        /// DataToTransfer keep whatever they were last set to.
        /// </summary>
        public virtual void Reset()
        {
            _material = null;
            _materialName = string.Empty;

            var combineCount = _combines.Count;
            for (var i = 0; i < combineCount; i++)
            {
                _combines[i].Reset();
            }
            _combines.Clear();

            _vertexCount = 0;
            _indiceCount = 0;
            _lightmapIndex = 0;
        }

        /// <summary>
        /// Rejects the piece if either total would exceed MemoryTools.MERGEMESH_MAX_INDEX_SIZE;
        /// with that field at 65535, a group holding 60000 vertices cannot take a piece of 6000
        /// more. The index count comes only from the submesh chosen by subMeshIndex.
        /// </summary>
        public bool CanMerge(MeshCombineData combine, Material material, GameObject gameObject)
        {
            if ((_vertexCount + combine.data.vertexCount) > MemoryTools.MERGEMESH_MAX_INDEX_SIZE ||
                (combine.data.subMeshes[combine.subMeshIndex].Length + _indiceCount) > MemoryTools.MERGEMESH_MAX_INDEX_SIZE)
                return false;

            // A material name that differs from the cached group name blocks merging even when the
            // size check passes.
            if (MaterialsNames.Get(material) != _materialName)
                return false;

            return true;
        }

        /// <summary>
        /// Updates both totals in step with the list so later CanMerge calls see the accumulated
        /// size.
        /// </summary>
        public void AddInstance(MeshCombineData combine)
        {
            _combines.Add(combine);
            _vertexCount += combine.data.vertexCount;
            _indiceCount += combine.data.subMeshes[combine.subMeshIndex].Length;
        }

        /// <summary>
        /// Starts empty, the same value Reset restores, so a fresh group only matches materials
        /// whose looked-up name is also empty.
        /// </summary>
        string _materialName = string.Empty;
        Material _material;
        List<MeshCombineData> _combines;
        int _vertexCount;
        int _indiceCount;
        int _lightmapIndex;
        UnityEngine.Rendering.ShadowCastingMode _shadowCastingMode;
        IMergeTransferedDataContainer _dataToTransfer;
    }
}
