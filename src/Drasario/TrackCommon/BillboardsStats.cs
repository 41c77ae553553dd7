/*
 * Gathers geometry figures for billboards across every block of every area that a
 * BillboardTrackManager exposes. The figures are per-block maximums, totals, counts summed per
 * block index and the largest value per index-layout key. CollectData first resets everything
 * through Clear, then walks areas and blocks in order, updating the fields as it goes. It derives
 * the area budgets from the block maximums only after the walk ends. The fields are marked for
 * Unity serialization and exposed through read/write properties, and ToString and IsReady read
 * what the last collection left.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasario.TrackCommon
{
    /// <summary>
    /// Every property has a public setter, so callers can overwrite any figure, but the next
    /// CollectData or Clear replaces all of them.
    /// </summary>
    [System.Serializable]
    public class BillboardsStats
    {
        /// <summary>
        /// Holds the BlockIndex of the first block that reached the highest billboard count. It
        /// stays 0 after Clear and when no block has at least one billboard.
        /// </summary>
        [SerializeField]
        private int _blockWithMaxBillboard;
        [SerializeField]
        private int _maxBillboardsByBlock;
        [SerializeField]
        private int _maxIndicesByBlock;
        [SerializeField]
        private int _maxVertexByBlock;
        /// <summary>
        /// Keyed by BlockIndex, so several blocks with the same index in different areas share one
        /// entry.
        /// </summary>
        [SerializeField] private BlockDataCollection _blockData;
        /// <summary>
        /// Keyed by the keys of each block's IndexLayout, and each value is the largest seen for
        /// that key.
        /// </summary>
        [SerializeField] private BillboardIndexLayoutCollection _billboardIndexLayouts;
        /// <summary>
        /// This is not measured from any area. CollectData sets it only after the walk, from
        /// _maxVertexByBlock.
        /// </summary>
        [SerializeField]
        private int _maxVertexByArea;
        [SerializeField]
        private int _maxIndicesByArea;
        /// <summary>
        /// The three totals cover every non-null block in every area, so a block index that appears
        /// in two areas is counted twice, just as in the BlockData sums.
        /// </summary>
        [SerializeField]
        private int _totalVertex;
        [SerializeField]
        private int _totalIndices;
        [SerializeField]
        private int _totalBillboards;

        public int BlockWithMaxBillboard
        {
            get
            {
                return _blockWithMaxBillboard;
            }
            set
            {
                _blockWithMaxBillboard = value;
            }
        }

        public int MaxBillboardsByBlock
        {
            get
            {
                return _maxBillboardsByBlock;
            }
            set
            {
                _maxBillboardsByBlock = value;
            }
        }

        public int MaxIndicesByBlock
        {
            get
            {
                return _maxIndicesByBlock;
            }
            set
            {
                _maxIndicesByBlock = value;
            }
        }


        public int MaxVertexByBlock
        {
            get
            {
                return _maxVertexByBlock;
            }
            set
            {
                _maxVertexByBlock = value;
            }
        }

        public int MaxVertexByArea
        {
            get
            {
                return _maxVertexByArea;
            }
            set
            {
                _maxVertexByArea = value;
            }
        }

        public int MaxIndicesByArea
        {
            get
            {
                return _maxIndicesByArea;
            }
            set
            {
                _maxIndicesByArea = value;
            }
        }

        public int TotalVertex
        {
            get
            {
                return _totalVertex;
            }
            set
            {
                _totalVertex = value;
            }
        }

        public int TotalIndices
        {
            get
            {
                return _totalIndices;
            }
            set
            {
                _totalIndices = value;
            }
        }

        public int TotalBillboards
        {
            get
            {
                return _totalBillboards;
            }
            set
            {
                _totalBillboards = value;
            }
        }

        public BlockDataCollection BlockData
        {
            get
            {
                return _blockData;
            }
            set
            {
                _blockData = value;
            }
        }

        public BillboardIndexLayoutCollection BillboardIndexLayouts
        {
            get
            {
                return _billboardIndexLayouts;
            }
            set
            {
                _billboardIndexLayouts = value;
            }
        }

        /// <summary>
        /// The collections are created here so that Clear and CollectData can call Clear, Add and
        /// the indexers without null checks.
        /// </summary>
        public BillboardsStats()
        {
            _blockData = new BlockDataCollection();
            _billboardIndexLayouts = new BillboardIndexLayoutCollection();
        }

        ~BillboardsStats()
        {
            _blockData = null;
            _billboardIndexLayouts = null;
        }

        /// <summary>
        /// Rebuilds every figure from scratch, so calling it twice on the same manager gives the
        /// same result. Null blocks are skipped and count toward nothing.
        /// </summary>
        public void CollectData(BillboardTrackManager manager)
        {
            // Without this reset, the totals and the BlockData sums would keep growing with each
            // call, and the maximums would carry values over from earlier runs.
            Clear();

            // Areas are read by index from 0 to BillboardsAreaCount - 1, and GetBillboardArea is
            // called again for the bound and for each block of the area.
            for (int j = 0; j < manager.BillboardsAreaCount; j++)
            {
                for (int i = 0; i < manager.GetBillboardArea(j).Blocks.Length; i++)
                {
                    BillboardBlock block = manager.GetBillboardArea(j).Blocks[i];

                    if (block == null) continue;

                    // Each maximum is tracked on its own, so the largest vertex count, index count
                    // and billboard count may come from three different blocks.
                    if (block.VertexCount > _maxVertexByBlock)
                    {
                        _maxVertexByBlock = block.VertexCount;
                    }

                    if (block.IndexCount > _maxIndicesByBlock)
                    {
                        _maxIndicesByBlock = block.IndexCount;
                    }

                    // Strict greater-than keeps the first block that reached the maximum when
                    // several blocks tie.
                    if (block.BillboardsCount > _maxBillboardsByBlock)
                    {
                        _maxBillboardsByBlock = block.BillboardsCount;
                        _blockWithMaxBillboard = block.BlockIndex;
                    }

                    // The same block index can appear in several areas; its counts are summed into
                    // one entry rather than replaced.
                    if (!_blockData.ContainsKey(block.BlockIndex))
                    {
                        _blockData.Add(block.BlockIndex, new BlockStats(block.BillboardsCount, block.VertexCount, block.IndexCount));
                    }
                    else
                    {
                        // BlockStats is a class, so the entry is replaced with a new instance that
                        // holds the sums rather than being changed in place. For example, block 3
                        // with 10 billboards in area 0 and 4 in area 1 ends as 14.
                        _blockData[block.BlockIndex] = new BlockStats(_blockData[block.BlockIndex].BillboardsCount + block.BillboardsCount, _blockData[block.BlockIndex].VertexCount + block.VertexCount, _blockData[block.BlockIndex].IndicesCount + block.IndexCount);
                    }

                    // For each layout key this keeps the largest value seen in any block, not the
                    // sum.
                    foreach (var v in block.IndexLayout)
                    {
                        if (!_billboardIndexLayouts.ContainsKey(v.Key))
                        {
                            // For example, if key 6 gets 12 from one block, then 30, then 20, the
                            // stored value goes 12, 30, 30.
                            _billboardIndexLayouts.Add(v.Key, v.Value);
                        }
                        else
                        {
                            _billboardIndexLayouts[v.Key] = Mathf.Max(_billboardIndexLayouts[v.Key], v.Value);
                        }
                    }

                    // Totals are added for every non-null block, whether or not it set a new
                    // maximum.
                    _totalVertex += block.VertexCount;
                    _totalIndices += block.IndexCount;
                    _totalBillboards += block.BillboardsCount;
                }
            }

            // Area budgets are the per-block maximums times 8. For example, a block maximum of
            // 1200 vertices gives 9600 for an area.
            _maxVertexByArea = _maxVertexByBlock * 8;
            _maxIndicesByArea = _maxIndicesByBlock * 8;
        }

        /// <summary>
        /// The summary lines are read through the properties, followed by one line per BlockData
        /// entry in the dictionary's enumeration order. The index-layout collection is not printed.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine("Max billboards by block : " + MaxBillboardsByBlock.ToString() + " (Block " + BlockWithMaxBillboard.ToString() + ") ");
            builder.AppendLine("Max vertex by block : " + MaxVertexByBlock.ToString());
            builder.AppendLine("Max index by block : " + MaxIndicesByBlock.ToString());
            builder.AppendLine("Max vertex by area : " + MaxVertexByArea.ToString());
            builder.AppendLine("Max index by area : " + MaxIndicesByArea.ToString());
            builder.AppendLine("Total vertex : " + TotalVertex.ToString());
            builder.AppendLine("Total index : " + TotalIndices.ToString());
            builder.AppendLine("Total billboards : " + TotalBillboards.ToString());


            foreach (KeyValuePair<int, BlockStats> v in _blockData)
            {
                // The block counts shown here are the per-index sums across areas, not the counts
                // of any single block.
                builder.AppendLine("  Block[" + v.Key + "] : Billboards = " + v.Value.BillboardsCount + " / Vertex = " + v.Value.VertexCount + " / Index = " + v.Value.IndicesCount);
            }

            return builder.ToString();
        }


        /// <summary>
        /// The collections are emptied but keep the same instances, so references taken from
        /// BlockData or BillboardIndexLayouts stay valid.
        /// </summary>
        public void Clear()
        {
            _blockWithMaxBillboard = 0;
            // Resetting the maximums to 0 means a block must have a count above zero to be
            // recorded under the strict comparisons in CollectData.
            _maxBillboardsByBlock = 0;
            _maxIndicesByBlock = 0;
            _maxVertexByBlock = 0;
            // The dictionaries are emptied in place instead of being reassigned.
            _blockData.Clear();
            _maxVertexByArea = 0;
            _maxIndicesByArea = 0;
            _totalVertex = 0;
            _totalIndices = 0;
            _totalBillboards = 0;

            _billboardIndexLayouts.Clear();
        }

        /// <summary>
        /// Ready means CollectData has found at least one non-null block with vertices. A set of
        /// blocks that all have zero vertices still reads as not ready.
        /// </summary>
        public bool IsReady()
        {
            return MaxVertexByBlock != 0;
        }

        /// <summary>
        /// Holds one block index's counts. CollectData rebuilds it on every addition instead of
        /// changing it.
        /// </summary>
        [System.Serializable] 
        public class BlockStats
        {
            [SerializeField]
            public int VertexCount;
            [SerializeField]
            public int IndicesCount;
            [SerializeField]
            public int BillboardsCount;

            /// <summary>
            /// The arguments come in the order billboards, vertices, indices, which differs from
            /// the field order, so callers must pass the billboard count first.
            /// </summary>
            public BlockStats(int billboardsCount, int vertexCount, int indicesCount)
            {
                this.VertexCount = vertexCount;
                this.IndicesCount = indicesCount;
                this.BillboardsCount = billboardsCount;
            }
        }

        /// <summary>
        /// Concrete subclasses so that Unity can serialize the generic dictionary.
        /// </summary>
        [System.Serializable]
        public class BillboardIndexLayoutCollection : Drasario.Common.SerializableDictionary<int,int>
        {

        }

        [System.Serializable]
        public class BlockDataCollection : Drasario.Common.SerializableDictionary<int,BlockStats>
        {
            
        }
    }



}
