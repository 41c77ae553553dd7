/*
 * Holds the billboards of one block index within an area. Their geometry is written once into the
 * area's shared vertex streams, and their indices are rewritten into the area's index buffer each
 * frame. FinalizeBlock reserves vertex space through the area, lets each billboard write its
 * vertices, computes bounds from billboard positions, and then hands the block to the area's
 * _IntegrateBlock. Show writes indices either in stored order or, when the camera is within the
 * deep-sort threshold, in the bucket order from IndexSort. Clear and Reset return the pooled
 * billboards and arrays.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.TrackCommon
{
    public class BillboardBlock : System.IComparable<BillboardBlock>, IResetable
    {
        private BillboardArea _area;
        /// <summary>
        /// Holds -1 until Initialize runs, and Reset restores it.
        /// </summary>
        private int _blockIndex = -1;

        private Billboard[] _billboards;

        public int BlockIndex
        {
            get
            {
                return _blockIndex;
            }
            set
            {
                _blockIndex = value;
            }
        }
        public BillboardArea Area
        {
            get
            {
                return _area;
            }
            set
            {
                _area = value;
            }
        }

        public Billboard[] Billboards
        {
            get
            {
                return _billboards;
            }
        }

        /// <summary>
        /// Next free slot in _billboards for AddBillboard to write.
        /// </summary>
        private int _billboardsCurrentIndex;

        /// <summary>
        /// The area's UninstallBlock sets it. A disabled block writes no indices in Show, and a
        /// later FinalizeBlock clears the flag again.
        /// </summary>
        private bool _disabled;

        /// <summary>
        /// Encloses billboard world positions only, not billboard sizes. It stays at the default
        /// until DeformAndMerge runs.
        /// </summary>
        private Bounds _bounds;

        private float _sortAreaSize = 0.1f;
        /// <summary>
        /// SortBillboards sets this alongside _sortAreaSize before each sort: the size from the
        /// bounds' diagonal length, and the offset from the camera's distance to the bounds.
        /// </summary>
        private float _sortAreaOffset;



        /// <summary>
        /// Bucket array sized to the manager's SortDimension and passed to the sorter on every
        /// sort.
        /// </summary>
        private Billboard[] _sorterHashMap;

        private IndexSort<Billboard> _sorter = new IndexSort<Billboard>();

        private bool _isFinalized;

        private int _vertexCount;
        public int IndexCount
        {
            get { return _indexCount; }
            set { _indexCount = value; }
        }
        public int VertexCount
        {
            get { return _vertexCount; }
            set { _vertexCount = value; }
        }

        private int _indexCount;

        private int _billboardsTotalCount;

        /// <summary>
        /// Maps an index count to the number of billboards registered with it. For example,
        /// registering 6, 6 and 12 yields {6: 2, 12: 1}.
        /// </summary>
        private Dictionary<int, int> _indexLayout = new Dictionary<int, int>();

        public Dictionary<int, int> IndexLayout
        {
            get { return _indexLayout; }
        }

        public int BillboardsCount
        {
            get { return _billboardsTotalCount; }
            set { _billboardsTotalCount = value; }
        }

        public bool Disabled
        {
            get
            {
                return _disabled;
            }

            set
            {
                _disabled = value;
            }
        }

        public bool IsFinalized
        {
            get
            {
                return _isFinalized;
            }
        }

        public Bounds Bounds
        {
            get
            {
                return _bounds;
            }
        }

        public float SortAreaSize
        {
            get
            {
                return _sortAreaSize;
            }
        }

        public float SortAreaOffset
        {
            get
            {
                return _sortAreaOffset;
            }
        }

        public Vector3 CameraPosition
        {
            get
            {
                return _area.CameraPosition;
            }
        }

        /// <summary>
        /// Takes the sorter buckets from the area's manager, so the area must already have its
        /// manager set.
        /// </summary>
        public void Initialize(int blockIndex, BillboardArea area)
        {
            _blockIndex = blockIndex;
            _area = area;
            _sorterHashMap = _area.Manager.GetBillboardArray(_area.Manager.SortDimension);
        }

        /// <summary>
        /// Pooled resources are released only while an area is attached, but the counters and
        /// layout are reset in every case. The area, flags and block index survive; Reset clears
        /// those.
        /// </summary>
        public void Clear()
        {
            if (_area != null)
            {
                if (_billboards != null)
                {
                    for (int p = 0; p < _billboards.Length; p++)
                    {
                        if (_billboards[p] != null)
                        {
                            _area.Manager.ReleaseBillboard(_billboards[p]);
                        }
                    }
                    _billboards = _area.Manager.ReleaseArray(_billboards);
                }

                _sorterHashMap = _area.Manager.ReleaseArray(_sorterHashMap);
            }

            _billboardsCurrentIndex = 0;
            _vertexCount = 0;
            _indexCount = 0;
            _billboardsTotalCount = 0;
            _indexLayout.Clear();
        }

        /// <summary>
        /// Returns false when there is no billboard array or the block is disabled, and true
        /// otherwise, even if nothing was written. The area counts visible blocks from this result.
        /// The sorted path walks each bucket's linked list through GetNext and then empties the
        /// sorter for the next call.
        /// </summary>
        public bool Show(int[] indices, ref int indexOffset, Vector3 cameraPosition, float deepSortThreshold)
        {
            if (_billboards != null && !_disabled)
            {

                if (NeedSorting(cameraPosition, deepSortThreshold))
                {
                    SortBillboards(cameraPosition);

                    for (int i = 0; i < _sorter.HashMap.Length; i++)
                    {
                        for (Billboard iter = _sorter.HashMap[i]; iter != null; iter = (Billboard)iter.GetNext())
                        {
                            iter.Show(indices, ref indexOffset);
                        }
                    }
                    _sorter.Clear();
                }
                else
                {
                    for (int i = 0; i < _billboards.Length; i++)
                    {
                        if (_billboards[i] != null)
                        {
                            _billboards[i].Show(indices, ref indexOffset);
                        }
                    }
                }

                return true;

            }
            return false;
        }

        /// <summary>
        /// A null other gives a raw -1, placing non-null blocks first. Otherwise farther bounds
        /// come first in raw order. For example, this block at squared distance 25 against one at 4
        /// gives 4.CompareTo(25), which is -1.
        /// </summary>
        public int CompareTo(BillboardBlock other)
        {
            if (other == null)
            {
                return Area.Manager._ApplySortOrder(-1);
            }

            return Area.Manager._ApplySortOrder(other.Bounds.SqrDistance(CameraPosition).CompareTo(this.Bounds.SqrDistance(CameraPosition)));
        }

        private void SortBillboards(Vector3 cameraPosition)
        {
            // Reads the camera through the area, not from the parameter.
            if (_billboards != null)
            {
                _sortAreaSize = _bounds.size.magnitude;
                _sortAreaOffset = Mathf.Sqrt(_bounds.SqrDistance(CameraPosition));

                _sorter.Sort(_billboards, _sorterHashMap, _area.Manager.SafeSort);
            }
        }

        /// <summary>
        /// Compares squared values to avoid a square root. For example, a threshold of 10 sorts
        /// when the squared distance is below 100, and a camera inside the bounds has distance 0.
        /// </summary>
        private bool NeedSorting(Vector3 cameraPosition, float deepSortThreshold)
        {
            if (this.Bounds.SqrDistance(cameraPosition) < (deepSortThreshold * deepSortThreshold))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The first call takes a pooled array sized to MaxBillboardsByBlock. The array is resized
        /// when BillboardsCount exceeds its length. Each new pooled billboard goes into the next
        /// slot.
        /// </summary>
        public Billboard AddBillboard()
        {
            if (_billboards == null || _billboards.Length < _billboardsTotalCount)
            {
                if (_billboards == null)
                {
                    _billboards = _area.Manager.GetBillboardArray(_area.Manager.BillboardStats.MaxBillboardsByBlock);
                    _billboardsCurrentIndex = 0;
                }
                if (_billboards.Length < _billboardsTotalCount)
                {
                    System.Array.Resize(ref _billboards, _billboardsTotalCount);
                }
            }

            var billboard = _area.Manager.GetBillboard(this);
            _billboards[_billboardsCurrentIndex++] = billboard;

            return billboard;
        }

        /// <summary>
        /// Three cases apply. A finalized, disabled block is only re-enabled. An unfinalized block
        /// grows the area's mesh data by _vertexCount, reserves a slot sized by its billboards'
        /// summed vertex counts, writes its geometry, and is integrated before being marked
        /// finalized. A finalized, enabled block logs an error and dumps the manager state, except
        /// in editor mode.
        /// </summary>
        public void FinalizeBlock()
        {

            if (_isFinalized && _disabled)
            {
                _disabled = false;
            }
            else
            {
                if (!_isFinalized)
                {
                    var meshData = _area.IncreaseToContain(_vertexCount);
                    DeformAndMerge(meshData, meshData.ReserveVertexSlot(GetTotalVertexCount()));
                    _area._IntegrateBlock(this, meshData);
                    _isFinalized = true;
                }
                else
                {
                    if (!BillboardTrackManager.EditorMode)
                    {
                        Logger.LogError(GetType().Name, "Block_" + _blockIndex + " is already finalized : " + _area.InstantiatedMaterial.name);
                        _area.Manager.DumpState();
                    }
                }
            }
        }

        /// <summary>
        /// Sums VertexCount over non-null billboards; the result is 0 with no billboards.
        /// </summary>
        private int GetTotalVertexCount()
        {
            int total = 0;

            if (_billboards != null)
            {
                for (int i = 0; i < _billboards.Length; i++)
                {
                    if (_billboards[i] != null)
                    {
                        total += _billboards[i].VertexCount;
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// Each billboard writes into the shared streams at running index and vertex offsets, with
        /// vertices starting at the reserved slot. The bounds start from the first billboard's
        /// position through SetMinMax so that the origin is not pulled in, then grow to enclose
        /// each later position.
        /// </summary>
        private void DeformAndMerge(BillboardMeshData meshData, int startVertexOffset)
        {
            if (_billboards != null)
            {
                _bounds = new Bounds();
                var first = true;

                int indexOffset = 0;
                int vertexOffset = startVertexOffset;
                for (int i = 0; i < _billboards.Length; i++)
                {
                    if (_billboards[i] != null)
                    {
                        _billboards[i].AddToBlockMesh(meshData, ref indexOffset, ref vertexOffset);
                        _billboards[i].CleanAfterDeform();
                        if (first)
                        {
                            _bounds.SetMinMax(_billboards[i].WorldPosition, _billboards[i].WorldPosition);
                            first = false;
                        }
                        else
                        {
                            _bounds.Encapsulate(_billboards[i].WorldPosition);
                        }
                    }
                }
            }
        }

        public void RegisterIndexLayout(int indexCount)
        {
            if (!_indexLayout.ContainsKey(indexCount))
            {
                _indexLayout.Add(indexCount, 0);
            }
            _indexLayout[indexCount]++;
        }

        /// <summary>
        /// After Clear, it detaches the area and restores the index and both flags, so the pooled
        /// block can be handed out again.
        /// </summary>
        public void Reset()
        {
            Clear();
            _area = null;
            _blockIndex = -1;
            _disabled = false;
            _isFinalized = false;
        }
    }
}
