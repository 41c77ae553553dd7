/*
 * Save record for a single grid cell: whether it was purchased, which floor description it uses,
 * and its position on the grid. Serialize writes a one-byte version under "Version", then the
 * three fields in a fixed order that reading must match. Outside code can only read these values;
 * they change only through deserialization or Reset.
 */
using System;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3GridCellSaveData : ISaveData, ISerializable, IVersionable
    {
        #region Constructor

        public GCU3GridCellSaveData()
        {
            
        }

        #endregion
        
        #region Fields
        
        private static readonly byte        CURRENT_VERSION = 1;
        private byte                        _serializedVersion = CURRENT_VERSION;
        private bool                        _purchased = false; // if purchased, there is a floor and our building can be put there.
        private UniqueId                    _floorDescriptionUID = UniqueId.Invalid;
        
        /// <summary>
        /// Defines where the cell is on the grid.
        /// </summary>
        private Vector2                     _gridPos = Vector2.zero;
        #endregion

        #region Properties
        public bool Purchased => _purchased;
        public UniqueId FloorDescriptionUID => _floorDescriptionUID;
        public Vector2 GridPos => _gridPos;

        #endregion
        
        #region IVersioned
        public byte                         GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }
        #endregion
        
        #region ISaveData
        /// <summary>
        /// Restores the same values as the field initializers: not purchased, invalid floor id,
        /// position at the origin.
        /// </summary>
        public void                         Reset()
        {
            _purchased = false;
            _floorDescriptionUID = UniqueId.Invalid;
            _gridPos = Vector2.zero;
        }
        
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            
            serializer.Serialize(ref _purchased, "Is Purchased");
            serializer.SerializeObject(ref _floorDescriptionUID, "Floor Description UID");
            // GCU3GridSaveData.TryGetCellAtPos finds a cell by comparing this stored position with
            // ==.
            serializer.Serialize(ref _gridPos, "Grid Position");
        }

        /// <summary>
        /// When writing, the version is set to CURRENT_VERSION first; when reading, the value from
        /// the data replaces it.
        /// </summary>
        private void                        HandleVersion(ISerializer serializer)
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
