/*
 * Keeps the player's owned engineers and the engineers assigned to each building blueprint, and
 * saves both through a versioned serializer. AddNewEngineer gives each new engineer a personal id
 * from a running counter. The assignment methods find a building's record by a linear scan of the
 * building list and create one when none matches. Two events report new engineers and new
 * assignments; their add accessors remove the handler before adding it, so a handler added twice
 * is called once. Reset empties both lists and sets the counter back to 1.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Common;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;
using System;

namespace Drasario.GCU3.Game.Save
{
    public class GCU3OwnedEngineersSaveData : IVersionnedSaveData<GCU3OwnedEngineersSaveVersions>
    {
        /// <summary>
        /// Next personal id to hand out. It is saved with the engineers, so numbering continues
        /// after a load instead of starting again.
        /// </summary>
        private int _engineerPersonalIDCounter = 1;
        private List<GCU3EngineerSaveData> _ownedEngineers = new List<GCU3EngineerSaveData>();
        private List<GCU3BuildingEngineersSaveData> _buildingEngineers = new List<GCU3BuildingEngineersSaveData>();

        private Action _newEngineerAcquiredEvent = null;
        /// <summary>
        /// Called with the building id and the engineer id, only from AddBuildingEngineer;
        /// SetBuildingEngineer does not raise it.
        /// </summary>
        private EngineerAcquiredEventHandler _engineerAssignedEvent = null;
        public delegate void EngineerAcquiredEventHandler(UniqueId buildingUID, UniqueId assignedEngineer);

        /// <summary>
        /// Fired when a new Engineer is acquired : Callback has no parameter
        /// </summary>
        public event Action NewEngineerAcquired
        {
            add
            {
                // Removing first keeps one handler from being registered twice.
                _newEngineerAcquiredEvent -= value;
                _newEngineerAcquiredEvent += value;
            }
            remove
            {
                _newEngineerAcquiredEvent -= value;
            }
        }
        /// <summary>
        /// Fired when an Engineer is assigned to a building : Callback with two parameters : building UID, and assigned engineer UID
        /// </summary>
        public event EngineerAcquiredEventHandler EngineerAssigned
        {
            add
            {
                _engineerAssignedEvent -= value;
                _engineerAssignedEvent += value;
            }
            remove
            {
                _engineerAssignedEvent -= value;
            }
        }

        public IReadOnlyList<GCU3EngineerSaveData> OwnedEngineers => _ownedEngineers;
        public IReadOnlyList<GCU3BuildingEngineersSaveData> BuildingEngineersSaveData => _buildingEngineers;

        /// <summary>
        /// Add a new Engineer to the owned engineers. Note that the id is incremented only on build, and not on change of saveData
        /// </summary>
        public void AddNewEngineer(EngineerDescription newEngineerDescription)
        {
            // The current counter value becomes the id and is then incremented. With the counter
            // at 1, the first engineer gets id 1 and the counter becomes 2. A null description
            // stores UniqueId.Invalid as the description id.
            var engineerPersonalId = (UniqueId)_engineerPersonalIDCounter;
            _engineerPersonalIDCounter++;
            var engineerSaveData = new GCU3EngineerSaveData(engineerPersonalId, newEngineerDescription?.UniqueId ?? UniqueId.Invalid);
            _ownedEngineers.Add(engineerSaveData);
            IDrasarioLogger.Log<GCU3Tags.PerformanceShop.Engineers>($"[SAVE] Unlock new engineer. You have {_ownedEngineers.Count} engineers.");
            _newEngineerAcquiredEvent?.Invoke();
        }

        /// <summary>
        /// Setting the list of engineers assigned to a building bluepring
        /// </summary>
        public void SetBuildingEngineer(UniqueId buildingUID, List<UniqueId> assignedEngineers)
        {
            // An existing record has its whole list replaced by the given one. No duplicate check
            // is made and no assignment event is raised, whether the record is replaced or newly
            // created.
            if (TryGetBuildingEngineersSaveDataFromBuildingUID(buildingUID, out GCU3BuildingEngineersSaveData buildingEngineersSaveData))
            {
                buildingEngineersSaveData.AssociatedEngineers = assignedEngineers;
                return;
            }

            buildingEngineersSaveData = new GCU3BuildingEngineersSaveData(buildingUID, assignedEngineers);

            _buildingEngineers.Add(buildingEngineersSaveData);
        }

        /// <summary>
        /// Add an engineer to building bluepring engineer list
        /// </summary>
        public void AddBuildingEngineer(UniqueId buildingUID, UniqueId assignedEngineer)
        {
            if (TryGetBuildingEngineersSaveDataFromBuildingUID(buildingUID, out GCU3BuildingEngineersSaveData buildingEngineersSaveData))
            {
                // A repeated assignment is logged as an error and ignored, so the event does not
                // fire for it.
                if (buildingEngineersSaveData.AssociatedEngineers.Contains(assignedEngineer))
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Engineers>(GetType().Name, $"Engineer of id {assignedEngineer} is already assigned to building {buildingUID}.");
                    return;
                }
                buildingEngineersSaveData.AssociatedEngineers.Add(assignedEngineer);
                _engineerAssignedEvent?.Invoke(buildingUID, assignedEngineer);
                return;
            }

            // The first engineer for a building creates its record with a new one-item list.
            buildingEngineersSaveData = new GCU3BuildingEngineersSaveData(buildingUID, new List<UniqueId>() { assignedEngineer });

            _buildingEngineers.Add(buildingEngineersSaveData);

            _engineerAssignedEvent?.Invoke(buildingUID, assignedEngineer);
        }

        public bool TryGetEngineerBuildingAssignement(UniqueId engineerId, out GCU3BuildingEngineersSaveData buildingEngineersSaveDataOutput)
        {
            // Returns the first building whose list holds the engineer, checking every building's
            // list in turn; the out value is null when none holds it.
            foreach (var buildingsData in _buildingEngineers)
            {
                if (buildingsData.AssociatedEngineers.Contains(engineerId))
                {
                    buildingEngineersSaveDataOutput = buildingsData;
                    return true;
                }
            }

            buildingEngineersSaveDataOutput = null;

            return false;
        }

        /// <summary>
        /// Clears the assignments only; owned engineers and the id counter stay as they are.
        /// </summary>
        public void RemoveAllAssociatedEngineers()
        {
            _buildingEngineers.Clear();
        }

        /// <summary>
        /// Linear scan that returns the first record with a matching blueprint id, or false with a
        /// null out value.
        /// </summary>
        public bool TryGetBuildingEngineersSaveDataFromBuildingUID(UniqueId buildingUID, out GCU3BuildingEngineersSaveData buildingEngineersSaveDataOutput)
        {
            foreach (var buildingEngineersSaveData in _buildingEngineers)
            {
                if (buildingEngineersSaveData.BuildingBlueprintId == buildingUID)
                {
                    buildingEngineersSaveDataOutput = buildingEngineersSaveData;
                    return true;
                }
            }

            buildingEngineersSaveDataOutput = null;

            return false;
        }

        public override void Reset()
        {
            // Building assignments are cleared along with the owned engineers.
            _buildingEngineers?.Clear();
            _ownedEngineers?.Clear();
            _engineerPersonalIDCounter = 1; // should be 1 and not 0, and never change, unless we chose to renumber all the engineers 1 to X (and hence disable id 0, root accessible version). That would mean modifying the save, though
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3OwnedEngineersSaveVersions serializedVersion)
        {
            //Clear on reading
            if (serializer.IsReading())
            {
                // Emptied before reading so the loaded engineers replace the current ones.
                _ownedEngineers.Clear();
            }

            serializer.SerializeObjects(ref _ownedEngineers, "ownedEngineers");
            // The counter is serialized after the engineer list; reading and writing must keep
            // this order.
            serializer.Serialize(ref _engineerPersonalIDCounter, "engineerPersonalIDCounter");
            // Saves older than this version hold no building assignments. Reading one leaves
            // _buildingEngineers as it was before the call.
            if (serializedVersion >= GCU3OwnedEngineersSaveVersions.v1_MutualizeStaffsAccrossCountries)
            {
                serializer.SerializeObjects(ref _buildingEngineers, "buildingEngineers");
            }
        }
    }
}
