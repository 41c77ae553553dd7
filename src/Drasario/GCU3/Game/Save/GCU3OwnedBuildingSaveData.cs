using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    /// <summary>
    /// Holds the data of all the buildings we have purchased.
    /// Serves as the source of truth when we want to know if we own this or that
    /// - usefull for when loading a game
    /// - difference with the grid's  : at start it will be created with nothing inside, and will be used to spawn the buildings
    /// </summary>
    public class GCU3OwnedBuildingSaveData : IVersionnedSaveData<GCU3OwnedBuildingSaveVersions>
    {
        #region Fields

        /// <summary>
        /// Ownership records; the list can hold several instances of the same blueprint.
        /// </summary>
        private List<GCU3BuildingSaveData>      _ownedBuildings = new List<GCU3BuildingSaveData>();
        private Action<GCU3BuildingSaveData>    _newBuildingAcquiredEvent;

        #endregion

        #region Properties
        public List<GCU3BuildingSaveData>       OwnedBuildings => _ownedBuildings;
        
        public event Action<GCU3BuildingSaveData>          NewBuildingAcquired
        {
            add
            {
                _newBuildingAcquiredEvent -= value;
                _newBuildingAcquiredEvent += value;
            }
            remove
            {
                _newBuildingAcquiredEvent -= value;
            }
        }
        #endregion

        #region Instance API        

        #region IVersionned Implementation

        public override void        Reset()
        {
            _ownedBuildings?.Clear();
        }
        
        protected override void     SerializeVersionned(ISerializer serializer,
                                                               GCU3OwnedBuildingSaveVersions serializedVersion)
        {
            if (serializer.IsReading())
            {
                // Clearing before reading keeps loaded data from appending to existing entries.
                _ownedBuildings.Clear();
            }
            serializer.SerializeObjects(ref _ownedBuildings, "ownedBuildings");
        }
        #endregion
        #endregion

        #region Instance API
        /// <summary>
        /// Only purchases (bought=true) notify listeners. Starter or restored buildings are added
        /// silently.
        /// </summary>
        public void                 AddBuildingSaveData(GCU3BuildingSaveData buildingSaveData, bool bought = false)
        {
            _ownedBuildings.Add(buildingSaveData);
            if (bought)
            {
                _newBuildingAcquiredEvent?.Invoke(buildingSaveData);
            }
        }
        
        public IReadOnlyList<GCU3BuildingSaveData> GetOwnedBuldingOfGivenCategory(BuildingCategory buildingCategory)
        {
            var filteredList = new List<GCU3BuildingSaveData>();
            
            foreach (var save in _ownedBuildings)
            {
                if (save.BuildingCategory == buildingCategory)
                {
                    filteredList.Add(save);
                }
            }

            return filteredList;
        }

        
        public bool TryRemoveBuildingSaveData(GCU3BuildingSaveData buildingSaveData)
        {
            // Removes by reference, meaning that exact instance, and returns false if it is not in
            // the list.
            return _ownedBuildings.Remove(buildingSaveData);
        }
        
        /// <summary>
        /// returns null if not found.
        /// </summary>
        public GCU3BuildingSaveData GetFirstBuildingOfId(UniqueId blueprintId)
        {
            // Returns the first match in insertion order. Later copies of the same blueprint are
            // ignored.
            foreach (var checkedOwnedBuildings in _ownedBuildings)
            {
                if (checkedOwnedBuildings.BlueprintUID == blueprintId)
                {
                    return checkedOwnedBuildings;
                }
            }

            return null;
        }

        #endregion
    }
}
