/*
 * Groups up to a capped number of billboard blocks that share one source material and render-queue
 * offset into a single pooled GameObject and mesh, with all pooled resources coming from the
 * manager. Blocks reserve vertex space in a shared BillboardMeshData through IncreaseToContain and
 * then call _IntegrateBlock. PreBlockIntegration builds the GameObject once any block holds
 * billboards, and PostBlockIntegration uploads the vertex streams and sets the bounds. Each frame,
 * either ShowAllBillboards, or PreUpdate followed by UpdateBlock per visible block and then
 * PostUpdate, refills the index buffer from the blocks and sets it on the mesh. Clear and Reset
 * hand the pooled resources back to the manager.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackCommon
{

    public class BillboardArea : IComparable<BillboardArea>, IResetable
    {
        /// <summary>
        /// Supplies pooled arrays, meshes, GameObjects and camera state. AllocateMemory sets it,
        /// and it must be set before Initialize runs.
        /// </summary>
        private BillboardTrackManager _manager;

        /// <summary>
        /// Capacity in blocks. Initialize sizes both block arrays from it, and CanAddBillboardBlock
        /// and CanFinalizeArea compare _billboardBlockCount against it.
        /// </summary>
        private int _blockMaxCount = 8;

        /// <summary>
        /// Part of the key that CanAddBillboardBlock matches, and the first criterion in CompareTo.
        /// </summary>
        private int _renderQueueOffset;

        /// <summary>
        /// Incoming blocks must match this exact instance in CanAddBillboardBlock.
        /// </summary>
        private Material _sourceMaterial;
        /// <summary>
        /// Per-area copy that Initialize fills from the source material, so render-queue and
        /// property changes made here stay on this area. Clear keeps it, so a reset area reuses it.
        /// </summary>
        private Material _instantiatedMaterial;

        /// <summary>
        /// Slots hold blocks or null, and their order changes when ShowAllBillboards sorts them in
        /// place. Lookups therefore scan every slot instead of indexing by block index.
        /// </summary>
        private BillboardBlock[] _billboardBlocks;
        /// <summary>
        /// Increased only by AddBillboardBlock and set back to zero only by Reset.
        /// </summary>
        private int _billboardBlockCount;

        /// <summary>
        /// Scratch array that GetMyBillboardBlocks refills from index 0 with this area's visible
        /// blocks. UpdateBlock reads it by position.
        /// </summary>
        private BillboardBlock[] _visibleBillboardBlocks;

        private Transform _root;

        /// <summary>
        /// Number of blocks whose Show returned true during the current PreUpdate/UpdateBlock pass.
        /// PostUpdate deactivates the GameObject when it stays zero.
        /// </summary>
        private int _visibleBlockCount;

        /// <summary>
        /// Running write position into _indices. Each block's Show receives it by ref, so
        /// successive blocks append their indices after one another.
        /// </summary>
        private int _indexOffset;

        // Area
        private bool _finalized;
        /// <summary>
        /// Union of block bounds. PostBlockIntegration recomputes it and assigns it to the mesh,
        /// and CompareTo reads it.
        /// </summary>
        private Bounds _bounds;

        // GameObject
        private Mesh _mesh;
        private GameObject _gameObject;
        private Renderer _renderer;
        
        /// <summary>
        /// Pooled index buffer that is reallocated to cover every integrated block's indices. It is
        /// zeroed and refilled on each show or update pass.
        /// </summary>
        private int[] _indices;
        /// <summary>
        /// Total IndexCount of the blocks integrated so far, which is the size last requested for
        /// _indices.
        /// </summary>
        private int _indicesCount;
        private MeshTopology _topology;

        /// <summary>
        /// Shared vertex streams that blocks write into. It is null until GetMeshData runs, and
        /// null again after FinalizeArea or Clear.
        /// </summary>
        private BillboardMeshData _meshData;

        public BillboardTrackManager Manager
        {
            get
            {
                return _manager;
            }

            set
            {
                _manager = value;
            }
        }

        public BillboardBlock[] Blocks
        {
            get
            {
                return _billboardBlocks;
            }

            set
            {
                _billboardBlocks = value;
            }
        }

        public int RenderQueueOffset
        {
            get
            {
                return _renderQueueOffset;
            }

            set
            {
                _renderQueueOffset = value;
            }
        }

        public Material Material
        {
            get
            {
                return _sourceMaterial;
            }

            set
            {
                _sourceMaterial = value;
            }
        }

        public Material InstantiatedMaterial
        {
            get
            {
                return _instantiatedMaterial;
            }

            set
            {
                _instantiatedMaterial = value;
            }
        }

        public Bounds Bounds
        {
            get
            {
                return _bounds;
            }

            set
            {
                _bounds = value;
            }
        }

        /// <summary>
        /// Camera state is read from the manager, so every area and block sees the same camera
        /// during a sort.
        /// </summary>
        public Vector3 CameraPosition
        {
            get
            {
                return _manager.CameraPosition;
            }
        }

        public int CameraCurrentBlockIndex
        {
            get
            {
                return _manager.CameraCurrentBlockIndex;
            }
        }

        public bool Finalized
        {
            get
            {
                return _finalized;
            }
        }

        public string Name
        {
            get
            {
                return "";
            }
        }

        public Mesh Mesh
        {
            get
            {
                return _mesh;
            }
        }

        public Renderer Renderer
        {
            get
            {
                return _renderer;
            }
        }

        #region Private class for double buffering indices

        /// <summary>
        /// **********************************************************************************
        /// Buffering indices class
        /// **********************************************************************************
        /// </summary>
        private class IndicesDoubleBuffer
        {
            public int[][] Indices;
            public int Buffer;

            /// <summary>
            /// Allocates two arrays of equal size, with Buffer starting at 0.
            /// </summary>
            public IndicesDoubleBuffer(int size)
            {
                Buffer = 0;

                Indices = new int[2][];

                Indices[0] = new int[size];
                Indices[1] = new int[size];
            }

            public int[] GetIndices()
            {
                // Buffer flips before the return, so the first call yields Indices[1], the second
                // Indices[0], and so on alternately.
                Buffer = 1 - Buffer;
                return Indices[Buffer];
            }
        }
        #endregion

        /// <summary>
        /// Depends on AllocateMemory having set _manager and created _instantiatedMaterial. It
        /// copies the shader first and then the properties into the instanced material, takes two
        /// pooled block arrays of _blockMaxCount slots, and applies render-queue position 0.
        /// </summary>
        public void Initialize(Material material, int renderQueueOffset, Transform root)
        {
            _sourceMaterial = material;
            _renderQueueOffset = renderQueueOffset;
            _root = root;

            _instantiatedMaterial.shader = _sourceMaterial.shader;
            _instantiatedMaterial.CopyPropertiesFromMaterial(_sourceMaterial);

            _billboardBlocks = _manager.GetBillboardBlockArray(_blockMaxCount);
            _visibleBillboardBlocks = _manager.GetBillboardBlockArray(_blockMaxCount);
            ApplyRenderQueue(0);
        }

        public void AllocateMemory(BillboardTrackManager manager, int blockMaxCount)
        {
            _manager = manager;
            _blockMaxCount = blockMaxCount;
            // The material is created only when absent, so an area reused after Reset keeps its
            // existing instanced material.
            if (_instantiatedMaterial == null)
            {
                _instantiatedMaterial = new Material(Shader.Find("Drasario/3D/Standard"));
            }
        }

        /// <summary>
        /// Scans all slots, skips empty ones, and stops at the first slot whose BlockIndex matches.
        /// </summary>
        public bool ContainsBillboardBlock(int blockIndex)
        {
            for (int i = 0; i < _billboardBlocks.Length; i++)
            {
                if (_billboardBlocks[i] != null && _billboardBlocks[i].BlockIndex == blockIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same scan as ContainsBillboardBlock. If two slots share an index, the earlier
        /// slot wins; when nothing matches the result is null.
        /// </summary>
        public BillboardBlock GetBillboardBlock(int blockIndex)
        {
            for (int i = 0; i < _billboardBlocks.Length; i++)
            {
                if (_billboardBlocks[i] != null && _billboardBlocks[i].BlockIndex == blockIndex)
                {
                    return _billboardBlocks[i];
                }
            }
            return null;
        }

        /// <summary>
        /// The manager supplies the block already bound to this area, and the block goes into the
        /// first empty slot. The count rises even when no slot is empty, and in that case the block
        /// is returned without being stored.
        /// </summary>
        public BillboardBlock AddBillboardBlock(int blockIndex)
        {
            BillboardBlock block = _manager.GetBillboardBlock(blockIndex, this);

            for (int i = 0; i < _billboardBlocks.Length; i++)
            {
                if (_billboardBlocks[i] == null)
                {
                    _billboardBlocks[i] = block;
                    break;
                }
            }

            _billboardBlockCount += 1;
            return block;
        }

        public bool CanAddBillboardBlock(Material material, int renderQueueOffset)
        {
            // Example: with a cap of 8, the same material instance and the same offset, the area
            // accepts blocks while the count is 0 to 7 and refuses once it reaches 8.
            return (_sourceMaterial == material && _renderQueueOffset == renderQueueOffset && _billboardBlockCount < _blockMaxCount);
        }

        /// <summary>
        /// Builds the GameObject lazily once any slot holds a block with a non-empty Billboards
        /// array. Later calls do nothing because _gameObject is then set.
        /// </summary>
        public void PreBlockIntegration()
        {
            if (_gameObject == null && ContainsBillboardLeaves())
            {
                BuildGameObject();
            }
        }

        /// <summary>
        /// Does nothing once FinalizeArea has released the mesh data. Otherwise it copies all six
        /// streams onto the mesh and keeps the mesh readable after the upload. It then sets bounds
        /// from the blocks instead of recalculating them from the vertices.
        /// </summary>
        public void PostBlockIntegration()
        {
            if (_mesh != null && _meshData != null)
            {

                _mesh.vertices = _meshData.Vertices;
                _mesh.normals = _meshData.Normals;
                _mesh.tangents = _meshData.Tangents;
                _mesh.colors = _meshData.Colors;
                _mesh.uv = _meshData.Uv;
                _mesh.uv2 = _meshData.Uv1;
                _topology = _meshData.Topology;

                _mesh.UploadMeshData(false);

                ComputeBoundsFromBlocks();
                _mesh.bounds = _bounds;
            }
        }
        /// <summary>
        /// Starts from the first non-null block's bounds, because encapsulating into a default
        /// Bounds would always pull the origin in. With no blocks present, the bounds stay at the
        /// default.
        /// </summary>
        private void ComputeBoundsFromBlocks()
        {
            _bounds = new Bounds();
            var first = true;
            for (int i = 0; i < _billboardBlocks.Length; i++)
            {
                if (_billboardBlocks[i] != null)
                {
                    if (first)
                    {
                        _bounds = _billboardBlocks[i].Bounds;
                        first = false;
                    }
                    else
                    {
                        _bounds.Encapsulate(_billboardBlocks[i].Bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new array with A followed by B. For example, lengths 3 and 2 give 5 elements,
        /// with B starting at index 3.
        /// </summary>
        private T[] MergeArrays<T>(T[] sourceA, T[] sourceB)
        {
            T[] merged = new T[sourceA.Length + sourceB.Length];
            sourceA.CopyTo(merged, 0);
            sourceB.CopyTo(merged, sourceA.Length);

            return merged;
        }

        /// <summary>
        /// Blocks with no billboards are ignored entirely, even on a finalized area. For any other
        /// block, a finalized area logs an error and refuses it. Otherwise the index buffer grows,
        /// the lightmap is refreshed, and the area finalizes itself once CanFinalizeArea holds.
        /// </summary>
        public void _IntegrateBlock(BillboardBlock billboardBlock, BillboardMeshData meshData)
        {
            if (billboardBlock.BillboardsCount > 0)
            {
                if (_finalized)
                {
                    Logger.LogError(GetType().Name, "This area (" + Name + ") is already finalized. You cannot add " + "block Block_" + billboardBlock.BlockIndex);
                    return;
                }

                AddToGameObject(billboardBlock, meshData);
                _manager.UpdateLightmap(_gameObject);

                if (CanFinalizeArea())
                {
                    FinalizeArea();
                }
            }
        }

        /// <summary>
        /// Does nothing until the GameObject exists.
        /// </summary>
        public void SetLayer(int layer)
        {
            if (_gameObject != null)
            {
                _gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Acts only after BuildMesh has created the mesh. The old index buffer returns to the pool
        /// and a new one is requested for the old total plus this block. For example, 600 existing
        /// indices plus a 300-index block request 900. Old contents are not copied, because every
        /// show, hide or update pass zeroes the buffer and refills it.
        /// </summary>
        private void AddToGameObject(BillboardBlock billboardBlock, BillboardMeshData meshData)
        {
            if (_mesh != null)
            {
                _topology = meshData.Topology;

                if (_indices != null)
                {
                    _indices = Manager.ReleaseBigIntArray(_indices);
                }
                _indices = Manager.GetBigIntArray(_indicesCount + billboardBlock.IndexCount);

                _indicesCount = _indicesCount + billboardBlock.IndexCount;
            }
        }

        /// <summary>
        /// The pooled GameObject must carry MeshFilter and MeshRenderer components. It is marked
        /// DontSave through both hideFlags and tag, and is parented to _root while keeping its
        /// world position. The tangent-position flag is set only when the shader defines it,
        /// shadows are turned off, and the mesh is built last.
        /// </summary>
        private void BuildGameObject()
        {
            if (_gameObject == null)
            {
                _gameObject = _manager.GetGameObject("Billboard Area");
                MeshFilter meshFilter = _gameObject.GetComponent<MeshFilter>();

                _renderer = _gameObject.GetComponent<MeshRenderer>();

                _gameObject.hideFlags = HideFlags.DontSave;

                _gameObject.tag = Common.DontSave.TagName;

                _gameObject.transform.SetParent(_root, true);

                if (_instantiatedMaterial.HasProperty(BillboardTrackManager.Uniforms.TangentPositionPropertyId))
                {
                    _instantiatedMaterial.SetFloat(BillboardTrackManager.Uniforms.TangentPositionPropertyId, 1.0f);
                }


                _renderer.sharedMaterial = _instantiatedMaterial;
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                meshFilter.mesh = BuildMesh();
            }
            else
            {
                Logger.LogError(GetType().Name, "Cannot create the game object twice.");
            }
        }

        /// <summary>
        /// Takes a pooled mesh and a fresh pooled index buffer requested for zero indices, and
        /// resets the count. On a fresh area _topology still holds its default,
        /// MeshTopology.Triangles, at this point. Mesh bounds are not recalculated here;
        /// PostBlockIntegration sets them.
        /// </summary>
        private Mesh BuildMesh()
        {
            if (_mesh == null)
            {
                _mesh = _manager.GetMesh("Billboard Mesh");

                if (_indices != null)
                {
                    _indices = Manager.ReleaseBigIntArray(_indices);
                }
                _indices = Manager.GetBigIntArray(0);
                _mesh.SetIndices(_indices, _topology, 0, false);
                _indicesCount = 0;

                return _mesh;
            }

            Logger.LogError(GetType().Name, "Cannot create the mesh twice.");
            return _mesh;
        }

        /// <summary>
        /// Returns true only for an unfinalized area whose count has reached the cap and whose
        /// every slot holds a finalized block. For example, a cap of 8 with 7 blocks fails at the
        /// count check, and one empty or unfinalized slot also gives false.
        /// </summary>
        public bool CanFinalizeArea()
        {
            if (!_finalized && _billboardBlockCount >= _blockMaxCount)
            {
                for (int i = 0; i < _billboardBlocks.Length; i++)
                {
                    if (_billboardBlocks[i] != null)
                    {
                        if (!_billboardBlocks[i].IsFinalized)
                            return false;
                    }
                    else
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns all six vertex streams and the mesh data to their pools. The mesh keeps what
        /// PostBlockIntegration uploaded, so later passes only rewrite indices. With no mesh data,
        /// it logs an error and leaves the area unfinalized.
        /// </summary>
        public void FinalizeArea()
        {
            if (!_finalized)
            {
                if (_meshData == null)
                {
                    Logger.LogError(GetType().Name, "Error when finalize Area " + Name + " !");
                    return;
                }
                _meshData.Vertices = Manager.ReleaseArray(_meshData.Vertices);
                _meshData.Normals = Manager.ReleaseArray(_meshData.Normals);
                _meshData.Tangents = Manager.ReleaseArray(_meshData.Tangents);
                _meshData.Colors = Manager.ReleaseArray(_meshData.Colors);
                _meshData.Uv = Manager.ReleaseBigVector2Array(_meshData.Uv);
                _meshData.Uv1 = Manager.ReleaseBigVector2Array(_meshData.Uv1);
                _meshData.VertexOffset = 0;
                Manager.ReleaseMeshData(_meshData);
                _meshData = null;

                _finalized = true;
            }
        }

        /// <summary>
        /// Checks array length, not occupied billboard slots. A block whose Billboards array came
        /// from the pool therefore counts as soon as its first AddBillboard has run.
        /// </summary>
        private bool ContainsBillboardLeaves()
        {
            if (_billboardBlocks != null)
            {
                for (int i = 0; i < _billboardBlocks.Length; i++)
                {
                    if (_billboardBlocks[i] != null && _billboardBlocks[i].Billboards != null && _billboardBlocks[i].Billboards.Length > 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Allocates a pooled array of the old length plus increase, copies the old contents to the
        /// front, releases the old array and rebinds the ref. For example, 400 plus 100 gives 500
        /// elements, with the old data at 0 to 399. A null source gets an array of exactly increase
        /// elements.
        /// </summary>
        private void IncreaseVector2ArraySize(ref Vector2[] source, int increase)
        {
            if (source != null)
            {
                var target = Manager.GetBigVector2Array(source.Length + increase);
                source.CopyTo(target, 0);
                source = Manager.ReleaseBigVector2Array(source);
                source = target;
            }
            else
            {
                source = Manager.GetBigVector2Array(increase);
            }
        }

        /// <summary>
        /// Same grow-copy-release pattern as the Vector2 version, but it draws from the manager's
        /// Vector3 pool.
        /// </summary>
        private void IncreaseVector3ArraySize(ref Vector3[] source, int increase)
        {
            if (source != null)
            {
                var target = Manager.GetVector3Array(source.Length + increase);
                source.CopyTo(target, 0);
                source = Manager.ReleaseArray(source);
                source = target;
            }
            else
            {
                source = Manager.GetVector3Array(increase);
            }
        }

        /// <summary>
        /// Same grow pattern, drawing from the Vector4 pool.
        /// </summary>
        private void IncreaseVector4ArraySize(ref Vector4[] source, int increase)
        {
            if (source != null)
            {
                var target = Manager.GetVector4Array(source.Length + increase);
                source.CopyTo(target, 0);
                source = Manager.ReleaseArray(source);
                source = target;
            }
            else
            {
                source = Manager.GetVector4Array(increase);
            }
        }

        /// <summary>
        /// Same grow pattern, drawing from the Color pool.
        /// </summary>
        private void IncreaseColorsArraySize(ref Color[] source, int increase)
        {
            if (source != null)
            {
                var target = Manager.GetColorsArray(source.Length + increase);
                source.CopyTo(target, 0);
                source = Manager.ReleaseArray(source);
                source = target;
            }
            else
            {
                source = Manager.GetColorsArray(increase);
            }
        }

        /// <summary>
        /// Makes sure the mesh data can hold increase more vertices past VertexOffset. With no
        /// vertex array yet, the offset restarts at 0 and each stream gets increase elements.
        /// Otherwise the streams grow only by the shortfall: an offset of 900, length 1000 and
        /// increase 300 grow them by 200, to 1200. The shortfall is computed from Vertices, and
        /// every other stream grows by that same amount from its own length.
        /// </summary>
        public BillboardMeshData IncreaseToContain(int increase)
        {
            BillboardMeshData meshData = GetMeshData();

            if (!CanContainData(increase))
            {
                if (meshData.Vertices == null)
                {
                    meshData.VertexOffset = 0;
                }
                else
                {
                    increase = ((meshData.VertexOffset + increase) - (meshData.Vertices.Length));
                }

                IncreaseVector3ArraySize(ref meshData.Vertices, increase);
                IncreaseVector3ArraySize(ref meshData.Normals, increase);
                IncreaseVector4ArraySize(ref meshData.Tangents, increase);
                IncreaseColorsArraySize(ref meshData.Colors, increase);
                IncreaseVector2ArraySize(ref meshData.Uv, increase);
                IncreaseVector2ArraySize(ref meshData.Uv1, increase);
            }

            return meshData;
        }

        /// <summary>
        /// Example: with an offset of 900 and 1000 vertices, 100 fits and 101 does not. The result
        /// is false whenever there is no mesh data or vertex array.
        /// </summary>
        public bool CanContainData(int vertexCount)
        {
            if (_meshData == null || _meshData.Vertices == null)
            {
                return false;
            }
            return ((_meshData.VertexOffset + vertexCount) <= _meshData.Vertices.Length);
        }

        /// <summary>
        /// Takes the mesh data from the pool on first use, then returns that same instance until
        /// FinalizeArea or Clear releases it.
        /// </summary>
        public BillboardMeshData GetMeshData()
        {

            if (_meshData == null)
            {
                _meshData = Manager.GetMeshData();
            }
            return _meshData;
        }

        /// <summary>
        /// Each block is cleared and released before the slot array itself returns to the pool. The
        /// index buffer, mesh data, mesh and GameObject then go back in that order. _finalized and
        /// _billboardBlockCount stay as they are; Reset clears those.
        /// </summary>
        public void Clear()
        {
            if (_billboardBlocks != null)
            {
                for (int i = 0; i < _billboardBlocks.Length; i++)
                {
                    if (_billboardBlocks[i] != null)
                    {
                        _billboardBlocks[i].Clear();
                        _manager.ReleaseBillboardBlock(_billboardBlocks[i]);
                    }
                }
                _billboardBlocks = _manager.ReleaseArray(_billboardBlocks);
            }

            if (_visibleBillboardBlocks != null)
            {
                _visibleBillboardBlocks = _manager.ReleaseArray(_visibleBillboardBlocks);
            }

            _sourceMaterial = null;

            if (Manager != null)
            {
                _indices = Manager.ReleaseBigIntArray(_indices);
                _indicesCount = 0;

                if (_meshData != null)
                {
                    _meshData.Vertices = Manager.ReleaseArray(_meshData.Vertices);
                    _meshData.Normals = Manager.ReleaseArray(_meshData.Normals);
                    _meshData.Tangents = Manager.ReleaseArray(_meshData.Tangents);
                    _meshData.Colors = Manager.ReleaseArray(_meshData.Colors);
                    _meshData.Uv = Manager.ReleaseBigVector2Array(_meshData.Uv);
                    _meshData.Uv1 = Manager.ReleaseBigVector2Array(_meshData.Uv1);
                    _meshData.VertexOffset = 0;
                    Manager.ReleaseMeshData(_meshData);
                    _meshData = null;
                }
            }

            if (_mesh != null)
            {
                _manager.ReleaseMesh(_mesh);
                _mesh = null;
            }

            if (_gameObject != null)
            {
                _renderer = null;
                _manager.ReleaseGameObject(_gameObject);
                _gameObject = null;
            }
        }

        /// <summary>
        /// Besides releasing resources, it resets the flags and counters, so the area can be
        /// prepared again through AllocateMemory and Initialize.
        /// </summary>
        public void Reset()
        {
            Clear();
            _indexOffset = 0;
            _finalized = false;
            _billboardBlockCount = 0;
        }

        /// <summary>
        /// The block stays in its slot, only marked disabled. Once every occupied slot is disabled,
        /// all resources are released and the result is true. An unknown index still runs this
        /// check.
        /// </summary>
        public bool UninstallBlock(int blockIndex)
        {
            var block = GetBillboardBlock(blockIndex);
            if (block != null)
            {
                block.Disabled = true;
            }
            if (AreAllBlocksHidden())
            {
                Clear();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Empty slots are ignored, so an area with no blocks counts as all hidden.
        /// </summary>
        private bool AreAllBlocksHidden()
        {
            for (int i = 0; i < _billboardBlocks.Length; i++)
            {
                if (_billboardBlocks[i] != null)
                {
                    if (!_billboardBlocks[i].Disabled)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Before _ApplySortOrder, the raw result orders areas as follows: larger render-queue
        /// offsets first, then areas without the camera's block ahead of the one holding it, then
        /// farther bounds first. For example, with this area at squared distance 25 and the other
        /// at 9, 9.CompareTo(25) gives -1, so this area sorts first. When the camera is inside both
        /// bounds, the farthest squared distances decide the order the same way.
        /// </summary>
        public int CompareTo(BillboardArea other)
        {
            if (_renderQueueOffset != other.RenderQueueOffset)
            {
                return Manager._ApplySortOrder(other.RenderQueueOffset.CompareTo(_renderQueueOffset));
            }

            if ((ContainsBillboardBlock(CameraCurrentBlockIndex)
                 && !other.ContainsBillboardBlock(CameraCurrentBlockIndex)))
            {
                return Manager._ApplySortOrder(1);
            }

            if (other.ContainsBillboardBlock(CameraCurrentBlockIndex)
                && !(ContainsBillboardBlock(CameraCurrentBlockIndex)))
            {
                return Manager._ApplySortOrder(-1);
            }

            var otherSqrDistance = other.Bounds.SqrDistance(CameraPosition);
            var mySqrDistance = Bounds.SqrDistance(CameraPosition);

            if (otherSqrDistance == 0 && mySqrDistance == 0)
            {
                return
                    Manager._ApplySortOrder(
                        other.Bounds.FarthestSqrDistance(CameraPosition)
                            .CompareTo(Bounds.FarthestSqrDistance(CameraPosition)));
            }

            return Manager._ApplySortOrder(otherSqrDistance.CompareTo(mySqrDistance));
        }


        /// <summary>
        /// Sorts the block slots in place, zeroes the index buffer, and appends every block's
        /// indices from offset 0. Unlike the PreUpdate path, it does not count visible blocks and
        /// it always activates the GameObject. The not-initialized error is logged only in play
        /// mode.
        /// </summary>
        public void ShowAllBillboards(Vector3 cameraPosition, float deepSortThreshold)
        {
            if (_gameObject != null && _indices != null)
            {
                SortBillboardBlocks(_billboardBlocks, cameraPosition);
                Array.Clear(_indices, 0, _indices.Length);

                _visibleBlockCount = 0;
                _indexOffset = 0;

                for (int i = 0; i < _billboardBlocks.Length; i++)
                {
                    if (_billboardBlocks[i] != null)
                    {
                        ShowBillboardBlock(_billboardBlocks[i], ref _indexOffset, cameraPosition, deepSortThreshold);
                    }
                }

                if (_mesh != null && _gameObject != null)
                {
                    _mesh.SetIndices(_indices, _topology, 0, false);
                    _gameObject.SetActive(true);
                }
            }
            else
            {
                if (Application.isPlaying)
                {
                    Logger.LogError(GetType().Name, "Billboard Area [" + InstantiatedMaterial.name + "] has not been initialized yet! So you cannot update it!");
                }
            }
        }

        /// <summary>
        /// Zeroes the whole index buffer and sets it on the mesh while leaving the GameObject
        /// active. With triangle topology, all-zero indices form degenerate triangles that draw
        /// nothing.
        /// </summary>
        public void HideAllBillboards()
        {
            if (_gameObject != null && _indices != null)
            {
                Array.Clear(_indices, 0, _indices.Length);

                if (_mesh != null && _gameObject != null)
                {
                    _mesh.SetIndices(_indices, _topology, 0, false);
                    _gameObject.SetActive(true);
                }
            }
            else
            {
                Logger.LogError(GetType().Name, "Billboard Area [" + InstantiatedMaterial.name + "] has not been initialized yet! So you cannot update it!");
            }
        }

        public bool NeedUpdate()
        {
            return (_gameObject != null && _indices != null);
        }

        /// <summary>
        /// First step of the per-frame path. It packs this area's visible blocks into
        /// _visibleBillboardBlocks, sorts them, zeroes the indices and resets both counters before
        /// UpdateBlock calls follow.
        /// </summary>
        public void PreUpdate(System.Collections.Generic.List<int> visibleBlocks, Vector3 cameraPosition, float deepSortThreshold)
        {
            if (_gameObject != null && _indices != null)
            {
                BillboardBlock[] blocksInMyArea = GetMyBillboardBlocks(visibleBlocks);
                SortBillboardBlocks(blocksInMyArea, cameraPosition);

                Array.Clear(_indices, 0, _indices.Length);

                _visibleBlockCount = 0;
                _indexOffset = 0;
            }
        }

        /// <summary>
        /// blockIndex is used as a position in the packed, sorted _visibleBillboardBlocks array,
        /// not as a BlockIndex. A position past the array's end returns true without drawing. An
        /// empty position, or a block whose Show fails, returns false.
        /// </summary>
        public bool UpdateBlock(int blockIndex, Vector3 cameraPosition, float deepSortThreshold)
        {
            if (_gameObject != null && _indices != null)
            {
                if (blockIndex < _visibleBillboardBlocks.Length) // block can be out of the block manager
                {
                    return UpdateBillboardBlocks(blockIndex, _visibleBillboardBlocks, cameraPosition, deepSortThreshold);
                }
                return true;
            }

            Logger.LogError(GetType().Name, "Billboard Area [" + InstantiatedMaterial.name + "] has not been initialized yet! So you cannot update it!");
            return false;
        }

        public void PostUpdate()
        {
            // A pass in which no block was shown deactivates the GameObject instead of uploading
            // an empty index set.
            if (_mesh != null && _gameObject != null)
            {
                if (_visibleBlockCount == 0)
                {
                    _gameObject.SetActive(false);
                }
                else
                {
                    _mesh.SetIndices(_indices, _topology, 0, false);
                    _gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Only transparent rendering offsets the queue by the sort position; any other render type uses
        /// queue 2000, the opaque Geometry queue.
        /// </summary>
        public void ApplyRenderQueue(int position)
        {
            if (Manager.RenderType == BillboardTrackManager.BillboardRenderType.Transparent)
            {
                // For example, a shader queue of 3000 with position 2 gives 3002.
                _instantiatedMaterial.renderQueue = _instantiatedMaterial.shader.renderQueue + position;
            }
            else
            {
                _instantiatedMaterial.renderQueue = 2000;
            }
        }

        private bool ShowBillboardBlock(BillboardBlock billboardBlock, ref int indexOffset, Vector3 cameraPosition, float deepSortThreshold)
        {
            // The block writes its indices at indexOffset and advances the offset past them.
            return billboardBlock.Show(_indices, ref indexOffset, cameraPosition, deepSortThreshold);
        }

        private void SortBillboardBlocks(BillboardBlock[] blocks, Vector3 cameraPosition)
        {
            // Array.Sort uses BillboardBlock.CompareTo, which reads the camera through the area's
            // manager, not from this parameter.
            Array.Sort(blocks);
        }

        private bool UpdateBillboardBlocks(int blockIndex, BillboardBlock[] blocksInMyArea, Vector3 cameraPosition, float deepSortThreshold)
        {
            if (blocksInMyArea[blockIndex] != null)
            {
                if (ShowBillboardBlock(blocksInMyArea[blockIndex], ref _indexOffset, cameraPosition, deepSortThreshold))
                {
                    _visibleBlockCount++;
                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Reuses one array each frame. Blocks from the visible list that belong to this area are
        /// packed from index 0, and a repeated index appears twice. A null list copies every slot,
        /// empty ones included, in slot order.
        /// </summary>
        private BillboardBlock[] GetMyBillboardBlocks(System.Collections.Generic.List<int> allVisibleBlocks)
        {
            System.Array.Clear(_visibleBillboardBlocks, 0, _visibleBillboardBlocks.Length);

            int blockCount = 0;

            if (allVisibleBlocks != null)
            {
                for (int i = 0; i < allVisibleBlocks.Count; i++)
                {
                    var block = GetBillboardBlock(allVisibleBlocks[i]);
                    if (block != null)
                    {
                        _visibleBillboardBlocks[blockCount] = block;
                        blockCount++;
                    }
                }
            }
            else
            {
                for (int i = 0; i < _billboardBlocks.Length; i++)
                {
                    _visibleBillboardBlocks[blockCount] = _billboardBlocks[i];
                    blockCount++;
                }
            }
            return _visibleBillboardBlocks;
        }


    }
}
