/*
 * Holds the object, mesh and material of one merged result so a chunk can find and destroy its
 * merged objects later. Delete only drops these references; the Unity objects themselves are
 * destroyed elsewhere.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Stores the informations about the merged meshes after the operation is done
    /// </summary>
    public class MergedMeshInfos : IDeletable
    {
        private GameObject _gameObject;
        private Mesh _mesh;
        private Material _material;

        public MergedMeshInfos(){}

        public MergedMeshInfos(GameObject gameObject,Mesh mesh,Material material)
        {
            _gameObject = gameObject;
            _mesh = mesh;
            _material = material;
        }

        #region public methods

        public GameObject GameObject { get { return _gameObject; } }
        public Mesh Mesh { get { return _mesh; } }
        public Material Material { get { return _material; } }

        /// <summary>
        /// After this call the three getters return null.
        /// </summary>
        public void Delete()
        {
            _gameObject = null;
            _mesh = null;
            _material = null;
        }

        #endregion
    }
}
