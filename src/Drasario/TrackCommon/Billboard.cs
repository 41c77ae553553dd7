/*
 * Writes one billboard's source mesh into a shared block mesh and keeps the indices and position
 * used to draw and depth-sort it. SetInfoFromMesh must run first, since it loads the cached mesh
 * data and the index count per primitive that AddToBlockMesh uses. AddToBlockMesh transforms
 * vertices and normals into the block buffers at a running vertex offset, stores the pivot in
 * tangents, assigns a lightmap UV cell and builds an index list plus a centroid. Show copies those
 * indices into a shared index buffer, and GetIndex caches the camera distance that CompareTo and
 * GetValue read. Index arrays come from the manager's pool and go back in Clear.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.TrackCommon
{
    public class Billboard : IIndexSortable, IResetable
    {
        // Item de la liste chainée sur l'ordre des billboard
        public IIndexSortable _previous;
        public IIndexSortable _next;

        // Distance à la caméra, mise en cache
        private float _cameraDistance;

        // Block associé au Billboard
        private BillboardBlock _billboardBlock;

        // Type de mesh associé
        private MeshTopology _topology;

        // Données du mesh associé
        private BillboardMeshData _mesh;

        // Indices dans cette track
        private int[] _indices;


        // Nombre d'indices dans cette track
        private int _indicesCount;

        // 3 triangle / 2 lines / 1 point / 4 quad by primitive
        private int _indexByPrimitive = 3;

        // Matrice de transformation locale vers monde
        private Matrix4x4 _localToWorldMatrix = Matrix4x4.identity;

        // Position du pivot + bool pour forcer la face à la camera
        private Vector4 _pivotPosition = new Vector4(0, 0, 0, 1);

        // Position du barycentre utilisé pour le ZOrder
        private Vector3 _worldPosition = Vector3.zero;


        public Matrix4x4 LocalToWorldMatrix
        {
            get => _localToWorldMatrix;
            set => _localToWorldMatrix = value;
        }

        public Vector3 WorldPosition
        {
            get => _worldPosition;
            set => _worldPosition = value;
        }

        /// <summary>
        /// Only xyz are written, so the CanRotate flag kept in w survives a pivot change.
        /// </summary>
        public Vector3 PivotPosition
        {
            set
            {
                _pivotPosition.x = value.x;
                _pivotPosition.y = value.y;
                _pivotPosition.z = value.z;
            }
        }


        public bool CanRotate
        {
            // The w component of the pivot doubles as the rotate flag: 1 means rotate, 0 means
            // fixed.
            get => _pivotPosition.w == 1.0f;
            set => _pivotPosition.w = value ? 1.0f : 0.0f;
        }

        public int[] Indices
        {
            get => _indices;
            set => _indices = value;
        }

        public int IndicesCount
        {
            get => _indicesCount;
            set => _indicesCount = value;
        }

        public BillboardBlock BillboardBlock
        {
            get => _billboardBlock;
            set => _billboardBlock = value;
        }

        /// <summary>
        /// Needs an attached block; after Reset this and Manager cannot be read.
        /// </summary>
        public Vector3 CameraPosition => _billboardBlock.CameraPosition;

        public int VertexCount
        {
            get
            {
                if (_mesh == null)
                    return 0;
                return _mesh.VertexCount;
            }
        }

        public BillboardTrackManager Manager => _billboardBlock.Area.Manager;

        public Billboard(BillboardBlock billboardBlock)
        {
            _billboardBlock = billboardBlock;
        }

        public Billboard()
        {
        }


        /// <summary>
        /// Appends the billboard's indices at indexOffset and advances it by _indicesCount. When
        /// they would not fit, nothing is copied and the offset stays unchanged; a null buffer or
        /// no indices is skipped silently.
        /// </summary>
        public void Show(int[] indices, ref int indexOffset)
        {
            if (indices != null && _indices != null)
            {
                if (_indicesCount + indexOffset <= indices.Length)
                {
                    System.Array.Copy(_indices, 0, indices, indexOffset, _indicesCount);
                    indexOffset += _indicesCount;
                }
                else
                    Drasario.Common.Logger.LogError(GetType().Name, "Block_" + _billboardBlock.BlockIndex + " : Cannot add my index into this buffer : "
                                                    + _indices.Length + " + " + indexOffset + " >= " + indices.Length + ". Difference = " +
                                                    (indices.Length - (_indices.Length + indexOffset)));
            }
        }

        /// <summary>
        /// Indices per primitive; LineStrip counts like Lines, and any other topology yields 0.
        /// </summary>
        static public int IndexCountFromTopology(MeshTopology topology)
        {
            if (topology == MeshTopology.Points)
                return 1;
            else if (topology == MeshTopology.Lines || topology == MeshTopology.LineStrip)
                return 2;
            else if (topology == MeshTopology.Triangles)
                return 3;
            else if (topology == MeshTopology.Quads)
                return 4;

            return 0;
        }

        /// <summary>
        /// The block, its area and manager must be set, since mesh data comes from the manager's
        /// cache.
        /// </summary>
        public void SetInfoFromMesh(BillboardMesh billboardMesh)
        {
            if (billboardMesh.GetMesh() != null)
            {
                _mesh = BillboardBlock.Area.Manager.MeshCache.GetMeshData(billboardMesh.GetMesh());
                _topology = _mesh.Topology;
                _indexByPrimitive = IndexCountFromTopology(_topology);
            }
            else
            {
                _mesh = null;
                _indexByPrimitive = 0;
            }
        }

        public void ComputeLightmapUv(int indexQuad, int quadCount, Vector2[] uvSource, Vector2[] uvDestination)
        {
            // Lays out a square grid with enough cells for quadCount. Example: quadCount 10 gives
            // a 4x4 grid with cells of 0.25; indexQuad 6 is cell x=2, y=1, offset (0.5,0.25), so
            // UV (1,1) maps to (0.75,0.5).
            var billboardCount = Mathf.CeilToInt(Mathf.Sqrt((float)quadCount));
            var _atSz = 1.0f / billboardCount;

            var x = indexQuad % billboardCount;
            var y = indexQuad / billboardCount;

            var offset = new Vector2(x * _atSz, y * _atSz);

            for (var i = 0; i < uvSource.Length; i++)
            {
                uvDestination[i] = (uvSource[i] * _atSz) + offset;
            }
        }
        public void AddToBlockMesh(BillboardMeshData meshData, ref int indexOffset, ref int vertexOffset)
        {
            // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
            // scale.
            Matrix4x4 normalMatrix = _localToWorldMatrix.inverse.transpose;

            int vertexCount = VertexCount;
            MeshCombineUtility.MultiplyPoints(_localToWorldMatrix, _mesh.Vertices, meshData.Vertices, vertexCount, vertexOffset);

            var normals = _mesh.Normals;
            if (normals.Length > 0)
                MeshCombineUtility.MultiplyVectors(normalMatrix, normals, meshData.Normals, vertexCount, vertexOffset);

            var colors = _mesh.Colors;
            if (colors.Length > 0)
                System.Array.Copy(colors, 0, meshData.Colors, vertexOffset, colors.Length);

            var uvs = _mesh.Uv;
            if (uvs.Length > 0)
                System.Array.Copy(uvs, 0, meshData.Uv, vertexOffset, uvs.Length);

            var uvs1 = _mesh.Uv1;
            if (uvs1.Length > 0)
            {
                // A pooled temporary holds the remapped UVs and is released right after the copy.
                var newArray = _billboardBlock.Area.Manager.GetSmallVector2Array(uvs1.Length);
                // Falls back to 8192 cells while stats are not ready. The static counter is shared
                // by every billboard, so the order of AddToBlockMesh calls decides which cell each
                // one gets.
                var billboardCount = _billboardBlock.Area.Manager.BillboardStats.IsReady() ? _billboardBlock.Area.Manager.BillboardStats.TotalBillboards : 8192;
                ComputeLightmapUv(BillboardTrackManager.CurrentMesh++, billboardCount, uvs1, newArray);
                System.Array.Copy(newArray, 0, meshData.Uv1, vertexOffset, uvs1.Length);
                _billboardBlock.Area.Manager.ReleaseSmallVector2Array(newArray);
            }

            var indices = _mesh.Indices;
            int meshIndexCount = indices.Length;
            // Integer division drops trailing indices that do not form a whole primitive: 7
            // triangle indices give 2 primitives and 6 kept indices.
            int primitiveCount = meshIndexCount / _indexByPrimitive;
            _worldPosition = Vector3.zero;

            _indicesCount = primitiveCount * _indexByPrimitive;
            // Pooled array, returned to the manager in Clear.
            _indices = Manager.GetSmallIntArray(_indicesCount);

            int indexCounter = 0;
            for (int primitiveIndex = 0; primitiveIndex < primitiveCount; ++primitiveIndex)
            {
                // Points and lines have fewer than three indices; missing ones repeat the first
                // index and add nothing to the centroid.
                var idx1 = indices[primitiveIndex * _indexByPrimitive + 0] + vertexOffset;
                var idx2 = _indexByPrimitive > 1 ? indices[primitiveIndex * _indexByPrimitive + 1] + vertexOffset : idx1;
                var idx3 = _indexByPrimitive > 2 ? indices[primitiveIndex * _indexByPrimitive + 2] + vertexOffset : idx1;

                int idx4 = 0;
                var v = meshData.Vertices[idx1];
                var u = _indexByPrimitive > 1 ? meshData.Vertices[idx2] : Vector3.zero;
                var w = _indexByPrimitive > 2 ? meshData.Vertices[idx3] : Vector3.zero;
                var z = Vector3.zero;

                if (_topology == MeshTopology.Quads)
                {
                    idx4 = indices[primitiveIndex * _indexByPrimitive + 3] + vertexOffset;
                    z = meshData.Vertices[idx4];
                }
                // For non-quad meshes, z stays zero. Dividing by the index count then gives the
                // primitive's centroid.
                var meshCentroid = (v + u + w + z) / _indexByPrimitive;

                _worldPosition += meshCentroid;

                // Every vertex used by a primitive gets the pivot and rotate flag in its tangent;
                // for points and lines the repeated index is simply written again.
                meshData.Tangents[idx1] = _pivotPosition;
                meshData.Tangents[idx2] = _pivotPosition;
                meshData.Tangents[idx3] = _pivotPosition;
                if (_topology == MeshTopology.Quads)
                {
                    meshData.Tangents[idx4] = _pivotPosition;
                }

                // Stored indices already include vertexOffset, so they address the block mesh
                // directly.
                _indices[indexCounter++] = idx1;
                if (_indexByPrimitive > 1)
                    _indices[indexCounter++] = idx2;
                if (_indexByPrimitive > 2)
                    _indices[indexCounter++] = idx3;
                if (_topology == MeshTopology.Quads)
                {
                    _indices[indexCounter++] = idx4;
                }
            }

            // The result is the mean of primitive centroids, not of vertices.
            _worldPosition /= primitiveCount;

            // The offsets advance by the full source counts, including any dropped trailing
            // indices, so callers must pass the same running offsets through billboards in order.
            indexOffset += meshIndexCount;
            vertexOffset += _mesh.VertexCount;
        }

        /// <summary>
        /// Clears mesh-related state but keeps the index array and block, which Clear and Reset
        /// handle.
        /// </summary>
        public void CleanAfterDeform()
        {
            _indexByPrimitive = 0; // Blindage
            _topology = MeshTopology.Triangles;
            _localToWorldMatrix = Matrix4x4.identity;
            _pivotPosition = new Vector4(0, 0, 0, 1);
            _mesh = null;
        }

        /// <summary>
        /// CleanAfterDeform runs first; Manager still needs the block here, so the pooled indices
        /// can be returned.
        /// </summary>
        public void Clear()
        {
            CleanAfterDeform();

            // Seuls Les indices sont nettoyés
            if (_indices != null)
            {
                _indices = Manager.ReleaseSmallIntArray(_indices);
                _indicesCount = 0;
            }
        }

        public void SetPrevious(IIndexSortable previous)
        {
            _previous = previous;
        }

        public IIndexSortable GetPrevious()
        {
            return _previous;
        }

        public void SetNext(IIndexSortable next)
        {
            _next = next;
        }

        public IIndexSortable GetNext()
        {
            return _next;
        }

        public int CompareTo(IIndexSortable other)
        {
            // The farther billboard compares as -1 before the manager applies its sort order;
            // equal distances give 1 and null gives -1. Other must be a Billboard because of the
            // cast.
            if (other != null)
                return Manager._ApplySortOrder(_cameraDistance > ((Billboard)other)._cameraDistance ? -1 : 1);
            return Manager._ApplySortOrder(-1);
        }

        public int GetIndex(float dimension)
        {
            // Refreshes the cached distance read by CompareTo and GetValue, so this must be called
            // before them.
            _cameraDistance = Vector3.Distance(_worldPosition, CameraPosition);
            _cameraDistance -= _billboardBlock.SortAreaOffset;
            // Distance past the sort offset is normalised by the area size, eased, and scaled to a
            // bucket. Example: dimension 100 and an eased value of 0.3 give bucket 30, or 70 in
            // front-to-back mode, clamped to 0..99.
            var indexDimension = Easing.EaseOut(_cameraDistance / _billboardBlock.SortAreaSize, EasingType.Cubic) * dimension;
            if (Manager.BillboardSortMode == BillboardTrackManager.SortMode.FrontToBack)
                return Mathf.Clamp((int)(dimension - indexDimension), 0, (int)dimension - 1);
            else
                return Mathf.Clamp((int)indexDimension, 0, (int)dimension - 1);
        }

        public float GetValue()
        {
            return _cameraDistance;
        }

        public void DebugLog(float dimension)
        {
            // Reads the first three indices, so it expects at least three.
            Drasario.Common.Logger.Log(GetType().Name, "Insert : (" + _indices[0] + ", " + _indices[1] + ", " + _indices[2] + ") => " + dimension);
        }

        #region IResetable
        public void Reset()
        {
            // Clear runs before detaching because it reaches the manager through the block.
            Clear();
            _billboardBlock = null;
        }
        #endregion
    }
}
