/*
 * Ties a billboard component to the mesh it draws, and caches extracted vertex data for each mesh.
 * BillboardMesh keeps a serialized mesh reference and fills it lazily from a MeshFilter on the
 * same GameObject. BillboardMeshCache turns a mesh into a BillboardMeshData once, keyed by the
 * mesh's instance ID. It returns that same object on later requests until ClearMeshData empties
 * the cache.
 */
using UnityEngine;
using Drasario.Common;
using Drasario.Multithreading;
using System.Collections.Generic;

namespace Drasario.TrackCommon
{
    [ExecuteInEditMode]
    [AddComponentMenu("TrackCommon/BillboardMesh(TrackCommon)")]
    public class BillboardMesh : MonoBehaviour
    {
        [SerializeField]
        [HideInInspector]
        private Mesh _mesh = null;

        [SerializeField]
        [HideInInspector]
        private BillboardAttribute _worldPositionAttribute = BillboardAttribute.None;

        [SerializeField]
        [HideInInspector]
        private bool _canRotate = true; // si le billboard peut être tourné le long de l'axe horizontal de l'écran

        public Mesh Mesh { get { return _mesh; } set { _mesh = value; } }

        public BillboardAttribute WorldPositionAttribute { get { return _worldPositionAttribute; } set { _worldPositionAttribute = value; } }

        public bool CanRotate { get => _canRotate; set => _canRotate = value; }



        public void SetMesh(MeshFilter meshFilter, int indexMesh)
        {
            _mesh = meshFilter.sharedMesh;
        }

        /// <summary>
        /// Returns the stored mesh when one is set. Otherwise it takes the shared mesh of a
        /// MeshFilter on the same GameObject and stores it, so later calls skip the lookup. With
        /// neither, it logs a warning naming this object and its parent, and returns null.
        /// </summary>
        public Mesh GetMesh()
        {
            if (_mesh != null)
            {
                return _mesh;
            }
            MeshFilter meshFilter = gameObject.GetComponentNoAlloc<MeshFilter>();
            if (meshFilter != null)
            {
                _mesh = meshFilter.sharedMesh;
                return _mesh;
            }
            Drasario.Common.Logger.LogWarning(GetType().Name, "Null mesh on billboard mesh : " + gameObject.name + "(" + transform.parent.gameObject.name + ")", transform.parent.gameObject);
            return null;
        }
    }

    public class BillboardMeshCache
    {
        /// <summary>
        /// Maps a mesh instance ID to the data extracted from that mesh, so there is one entry per
        /// distinct mesh.
        /// </summary>
        private Dictionary<int, BillboardMeshData> _meshToData;

        public BillboardMeshCache()
        {
            _meshToData = new Dictionary<int, BillboardMeshData>();
        }

        ~BillboardMeshCache()
        {
            _meshToData = null;
        }

        /// <summary>
        /// Builds and stores the data on the first request for a mesh. Later requests for the same
        /// mesh return the stored object, so every caller shares it and sees changes made to it,
        /// such as its VertexOffset.
        /// </summary>
        public BillboardMeshData GetMeshData(Mesh mesh)
        {
            if (!_meshToData.TryGetValue(mesh.GetInstanceID(), out BillboardMeshData meshData))
            {
                meshData = new BillboardMeshData();
                meshData.FromMesh(mesh);
                _meshToData.Add(mesh.GetInstanceID(), meshData);
            }
            return meshData;
        }

        public void ClearMeshData()
        {
            _meshToData.Clear();
        }
    }

}
