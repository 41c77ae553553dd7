/*
 * Pairs one building blueprint id with the list of engineer ids associated with it, as a versioned
 * save record. SerializeVersionned writes or reads the blueprint id and then the engineer list, so
 * both directions must keep that order.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3BuildingEngineersSaveData : IVersionnedSaveData<GCU3BuildingEngineersSaveVersions>
    {
        private UniqueId                _buildingBlueprintId = UniqueId.Invalid;
        private List<UniqueId>          _associatedEngineers;

        #region Properties

        public UniqueId                 BuildingBlueprintId
        {
            get => _buildingBlueprintId;
            set => _buildingBlueprintId = value;
        }
        
        public List<UniqueId>           AssociatedEngineers
        {
            get => _associatedEngineers;
            set => _associatedEngineers = value;
        }

        #endregion
        #region Constructor

        public GCU3BuildingEngineersSaveData()
        {
            _buildingBlueprintId = UniqueId.Invalid;
            _associatedEngineers = new List<UniqueId>();
        }
        
        /// <summary>
        /// The list is kept exactly as passed, with no copy, so the caller and this record share
        /// the same instance from then on.
        /// </summary>
        public GCU3BuildingEngineersSaveData(
            UniqueId buildingUID, List<UniqueId> assignedEngineers)
        {
            _buildingBlueprintId = buildingUID;
            _associatedEngineers = assignedEngineers;
        }

        #endregion
        #region Instance API

        /// <summary>
        /// Clears the shared list in place, so anyone still holding that list reference sees it
        /// emptied; the null-conditional call leaves a null list as null.
        /// </summary>
        public override void            Reset()
        {
            _buildingBlueprintId = UniqueId.Invalid;
            _associatedEngineers?.Clear();
        }

        protected override void         SerializeVersionned(ISerializer serializer,
            GCU3BuildingEngineersSaveVersions serializedVersion)
        {
            serializer.SerializeObject(ref _buildingBlueprintId, "Building Blueprint UID");
            serializer.SerializeObjects(ref _associatedEngineers, "Associated Engineers");
        }
        #endregion
    }
}
