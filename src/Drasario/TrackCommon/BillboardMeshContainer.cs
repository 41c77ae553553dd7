/*
 * Groups billboard components under a container that carries a render-queue offset, and holds the
 * raw vertex streams of a billboard mesh. BillboardMeshContainer keeps a serialized list of
 * BillboardMesh children. BillboardMeshData is filled from a mesh through FromMesh, after which
 * ReserveVertexSlot hands out consecutive vertex ranges.
 */
using UnityEngine;
using Drasario.Common;
using System.Collections.Generic;
using Drasario.Multithreading;

namespace Drasario.TrackCommon
{
    [ExecuteInEditMode]
    [AddComponentMenu("TrackCommon/BillboardMeshContainer(TrackCommon)")]
    public class BillboardMeshContainer : MonoBehaviour
    {

        [SerializeField]
        [HideInInspector]
        private List<BillboardMesh> _children = new List<BillboardMesh>();

        [SerializeField]
        [HideInInspector]
        private int _renderQueueOffset;

        public List<BillboardMesh> Children { get => _children; set => _children = value; }
        public int RenderQueueOffset { get => _renderQueueOffset; set => _renderQueueOffset = value; }

        /// <summary>
        /// Skips a child that is already in the list, so repeated calls leave one entry per
        /// component; the check is a linear scan. Assigning Children directly does not go through
        /// this check.
        /// </summary>
        public void AddChild(BillboardMesh child)
        {
            if (!_children.Contains(child))
            {
                _children.Add(child);
            }
        }
    }

    public class BillboardMeshData : IResetable
    {
        public Vector3[] Vertices = null;
        public Vector3[] Normals = null;
        public Vector4[] Tangents = null;
        public Color[] Colors = null;
        public Vector2[] Uv = null;
        public Vector2[] Uv1 = null;
        public int[] Indices = null;
        public int VertexCount = 0;
        public MeshTopology Topology;

        public int VertexOffset = 0;

        public BillboardTrackManager Manager;

        public BillboardMeshData() { }

        ~BillboardMeshData()
        {
            Clear();
        }

        /// <summary>
        /// Returns the current offset and then advances it by the count, giving each caller its own
        /// range. Starting from 0, reserving 4 returns 0; reserving 6 next returns 4 and leaves
        /// VertexOffset at 10.
        /// </summary>
        public int ReserveVertexSlot(int vertexCount)
        {
            int currentVertexOffset = VertexOffset;
            VertexOffset += vertexCount;

            return currentVertexOffset;
        }

        /// <summary>
        /// Drops the arrays and resets Topology to Triangles. VertexCount, VertexOffset and Manager
        /// keep their values.
        /// </summary>
        public void Clear()
        {
            Vertices = null;
            Normals = null;
            Tangents = null;
            Colors = null;
            Uv = null;
            Uv1 = null;
            Indices = null;
            Topology = MeshTopology.Triangles;
        }

        /// <summary>
        /// Indices are read from submesh 0 only, and Topology is not set here.
        /// </summary>
        public void FromMesh(Mesh mesh)
        {
            Vertices = mesh.vertices;
            Normals = mesh.normals;
            Tangents = mesh.tangents;
            Colors = mesh.colors;
            Uv = mesh.uv;
            Uv1 = mesh.uv2;
            VertexCount = mesh.vertexCount;
            Indices = mesh.GetIndices(0);
        }

        public void Reset()
        {
            Clear();
        }
    }
}
