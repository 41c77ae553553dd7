/*
 * Builds the row of vehicle restriction items for a selected race event. Initialize sets up a
 * RaceRestrictionUIVisitor with the player's owned vehicles and the UI configuration. It then lets
 * the event's vehicle requirement filter accept the visitor and moves the items the visitor
 * spawned under the panel's root. The panel hides itself when the event yields no items.
 * PlayNegativeAnimation replays an animation on the items from the last Initialize.
 */
namespace Drasario.GCU3.UI
{
	using Catalogs;
	using GameModes.Modules;
	using Vehicle;
	using System.Collections.Generic;
	using UnityEngine;
	using Save;
	using Game.Save;
	using Core.FileSystem;

    public sealed class RaceRestrictionPanel : MonoBehaviour
    {
        [SerializeField] private CarRestrictionUIConfiguration _uiConfiguration;
        [SerializeField] private Transform _restrictionItemsRoot;

        private RaceRestrictionUIVisitor _uiVisitor;
        private List<IUITag> _spawnedItems;

        #region BaseMonobehaviour

        private void OnDestroy()
        {
            if (_uiVisitor != null)
            {
                _uiVisitor.Delete();
                _uiVisitor = null;
            }

            if (_spawnedItems != null)
                _spawnedItems.Clear();
        }

        #endregion
        
        public void Initialize(GameModes.Modules.RaceSelectionData.RaceSelectionDataElement raceSelectionDataElement)
        {
            // The visitor is created once and reused for every event this panel shows.
            if (_uiVisitor == null)
                _uiVisitor = new RaceRestrictionUIVisitor();

            // Owned vehicles come from the player save module and go to the visitor together with
            // the configuration.
            IReadOnlyList<GCU3VehicleSaveData> playerVehicleList = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles;

            _uiVisitor.Initialize(playerVehicleList, _uiConfiguration);
            _uiVisitor.Reset();

            DatabaseManager dbManager = DatabaseManager.Instance;
            var storyCatalog = dbManager.GetCatalog<StoryCatalog>();

            if (storyCatalog.Data.TryGetEventDescription(raceSelectionDataElement.EventUniqueId, out EventDescription eventDescription))
            {
                // Events missing from the story catalog, or without a vehicle requirement, never
                // run the visitor.
                IVehicleFilter eventVehicleRequirement = eventDescription.VehicleRequirements;
                eventVehicleRequirement?.Accept(_uiVisitor);
            }

            _spawnedItems = _uiVisitor.GetSpawnedItems();

            gameObject.SetActive(_spawnedItems.Count > 0);

            foreach (IUITag item in _spawnedItems)
            {
                // Scale is set back to one after reparenting, and each item's negative animation
                // is reset before display.
                item.transform.SetParent(_restrictionItemsRoot);

                item.transform.localScale = Vector3.one;

                item.ResetNegativeAnimation();
            }
        }

        /// <summary>
        /// Call this only after Initialize, because _spawnedItems is null until then. Null items
        /// are skipped.
        /// </summary>
        public void PlayNegativeAnimation()
        {
            foreach (var item in _spawnedItems)
            {
                if (item != null)
                    item.PlayNegativeAnimation();
            }
        }
    }
}
