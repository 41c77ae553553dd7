/*
 * Holds the list of grid cell records and looks one up by position. Serialize handles a version
 * byte, then passes the list by ref to SerializeObjects, which processes each GCU3GridCellSaveData
 * in turn. Lookups scan the list in order, so each one costs time proportional to the number of
 * cells.
 */
using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3GridSaveData : ISaveData, ISerializable, IVersionable
    {
        #region Constructor

        public GCU3GridSaveData()
        {
            
        }

        #endregion
        
        #region Fields
        
        private static readonly byte        CURRENT_VERSION = 1;
        private byte                        _serializedVersion = CURRENT_VERSION;
        private List<GCU3GridCellSaveData>  _gridCells = new List<GCU3GridCellSaveData>();

        #endregion

        #region Properties
        private IReadOnlyList<GCU3GridCellSaveData> GridCells => _gridCells;
        #endregion
        
        #region IVersioned
        public byte                         GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
        #endregion
        
        #region ISaveData
        public void                         Reset()
        {
            // Reset replaces the list with an empty one, so TryGetCellAtPos finds nothing until
            // the grid is serialized in again.
            _gridCells = new List<GCU3GridCellSaveData>();
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            
            serializer.SerializeObjects(ref _gridCells, "Grid Cells");
        }

        /// <summary>
        /// Returns the first cell whose position matches, so when several cells share a position
        /// only the earliest is found. With no match, or an empty list, it returns false and leaves
        /// the out value null.
        /// </summary>
        public bool                         TryGetCellAtPos(Vector2 gridPos, out GCU3GridCellSaveData targetGridCell)
        {
            targetGridCell = null;
            foreach (var gridCell in _gridCells)
            {
                if (gridCell.GridPos == gridPos)
                {
                    targetGridCell = gridCell;
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Same version handling as the cell records: it is forced to CURRENT_VERSION on write and
        /// taken from the data on read.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }

            serializer.Serialize(ref _serializedVersion, "Version");
        }
        #endregion
    }
}
