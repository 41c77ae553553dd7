/*
 * Loads a saved performance shop into its game mode as a coroutine and reports each loaded piece
 * through public events. OnExecute first takes the owner profile from the shop data, records the
 * shop's country as the last visited one and saves it, then stops with an error if there is no
 * profile. With a profile, it raises the profile event and starts the theme load without waiting
 * for it. It then creates the docked vehicles in parallel and waits, then creates the
 * non-disassembled buildings in parallel and waits. Delete drops the references, unsubscribes from
 * the vehicle module and disposes the building operations this run created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class LoadPerformanceShopOperation : IAsyncOperation, IDeletable
    {
        /// <summary>
        /// Raised at most once per run, after the profile check passes and before the theme,
        /// vehicle or building loads start.
        /// </summary>
        public event Action<GCU3PerformanceShopSaveData> OwnerProfileAvailable
        {
            add { _ownerProfileAvailableEvent += value; }
            remove { _ownerProfileAvailableEvent -= value; }
        }
        /// <summary>
        /// Raised for each actor the vehicle creation module reports while this operation is
        /// subscribed to it.
        /// </summary>
        public event Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> VehicleInstantiated
        {
            add { _vehicleInstantiatedEvent += value; }
            remove { _vehicleInstantiatedEvent -= value; }
        }
        public event Action<IBuilding> BuildingInstantiated
        {
            add { _buildingInstantiatedEvent += value; }
            remove { _buildingInstantiatedEvent -= value; }
        }
        public event Action<PerformanceEngineer, IAsyncRef> EngineerInstantiated
        {
            add { _engineerInstantiatedEvent += value; }
            remove { _engineerInstantiatedEvent -= value; }
        }
        public event Action<IAsyncRef> ThemeInstantiated
        {
            add { _themeInstantiatedEvent += value; }
            remove { _themeInstantiatedEvent -= value; }
        }

        /// <summary>
        /// Only stores the two inputs; nothing is loaded until OnExecute runs.
        /// </summary>
        public LoadPerformanceShopOperation(PerformanceShopGameMode loadedShop, PerformanceShopGameModeData shopData)
        {
            _loadedShop = loadedShop;
            _data = shopData;
        }

        /// <summary>
        /// Unsubscribing from the module stops later actor callbacks from reaching this operation
        /// once it is released.
        /// </summary>
        public void Delete()
        {
            _data = null;
            _loadedShop = null;

            if (_actorCreationModule != null)
            {
                _actorCreationModule.ActorInstanciated -= OnActorInstantiated;
                _actorCreationModule = null;
            }

            if (_instantiateBuildingOperations != null)
            {
                foreach (InstantiateBuildingOperation v in _instantiateBuildingOperations)
                {
                    v.Dispose();
                }
                _instantiateBuildingOperations.Clear();
                _instantiateBuildingOperations = null;
            }

            _ownerProfile = null;
        }

        public override IEnumerator OnExecute()
        {
            // The profile is only set by this assignment. When OwnerProfile is null, _ownerProfile
            // stays null and the check below ends the load.
            if (_data.OwnerProfile != null)
            {
                _ownerProfile = _data.OwnerProfile;
            }
            // This runs before the profile check, so the visited country is saved even when the
            // load then ends on a null profile.
            GCU3StoryProgressionSaveModule module = GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>();
            module.StoryProgressionSaveData.LastVisitedCountryUid = _data.CountryId;
            module.TrySave();

            if (_ownerProfile == null)
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, "Save is null.");

                yield break;
            }

            if (_ownerProfileAvailableEvent != null)
            {
                _ownerProfileAvailableEvent(_ownerProfile);
            }

            StructureCatalog catalog = DatabaseManager.Instance.GetCatalog<StructureCatalog>();

            // The theme operation is started but not awaited, so ThemeInstantiated may fire after
            // vehicles or buildings have begun loading.
            if (catalog != null && catalog.ContainsThemeDescription(_ownerProfile.ThemeUId))
            {
                InstantiateThemeOperation instantiateThemeOperation = new InstantiateThemeOperation(DatabaseManager.Instance.GetCatalog<StructureCatalog>().FindThemeDescription(_ownerProfile.ThemeUId));
                instantiateThemeOperation.Instantiated += OnThemeInstantiated;
                instantiateThemeOperation.Execute();
            }

            ParallelAsyncOperations parallelInstanceVehicles = new ParallelAsyncOperations();

            _loadedShop.CurrentVehicles.Clear();

            foreach (GCU3BuildingSaveData dockableBuildingData in _ownerProfile.Buildings)
            {
                // Skips buildings that cannot dock a vehicle and dockable ones with no vehicle in
                // them. The building phase is not checked here, so a disassembled dockable
                // building still gets its vehicle.
                if (!BuildingHelper.IsBuildingDockable(dockableBuildingData.BuildingCategory) || dockableBuildingData.DockedVehicleModelUID == UniqueId.Invalid) { continue; }
                if (!SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.TryGetVehicleDataForModel(dockableBuildingData.DockedVehicleModelUID, out var manufacturedVehicleSaveData))
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>(GetType().Name, $"Couldn't retrieve VehicleSaveData for vehicle {dockableBuildingData.DockedVehicleModelUID}");
                    // Clears the dock reference on the in-memory building save data when the
                    // player save has no data for that vehicle model.
                    dockableBuildingData.DockedVehicleModelUID = UniqueId.Invalid;
                    continue;
                }
                // The module is looked up on each docked vehicle. If it is missing, the loop
                // stops, later vehicles are not created, and the operations already queued still
                // run.
                if (!_loadedShop.TryGetFirstModuleOfType(out _actorCreationModule))
                {
                    IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve PerfShopVehicleActorCreationModule");
                    break;
                }
                _actorCreationModule.ActorInstanciated += OnActorInstantiated;
                // Each vehicle is created at the world origin with the default rotation.
                parallelInstanceVehicles.AddOperation(_actorCreationModule.CreateVehicleAsyncOperation(manufacturedVehicleSaveData, Vector3.zero, default));
            }
            parallelInstanceVehicles.Execute();
            // Polls once per frame, so buildings start only after every vehicle operation has
            // finished.
            while (!parallelInstanceVehicles.IsDone)
            {
                yield return null;
            }

            parallelInstanceVehicles.RemoveAllOperations();
            parallelInstanceVehicles = null;

            // Instantiate owner's shop
            ParallelAsyncOperations parallelInstanceBuildings = new ParallelAsyncOperations();

            _loadedShop.CurrentBuildings.Clear();

            foreach (GCU3BuildingSaveData manufacturedStructureData in _ownerProfile.Buildings)
            {
                // Only disassembled buildings are left out. Every other phase is instantiated
                // under the shop's transform.
                if (manufacturedStructureData.Phase != BuildingPhase.Disassembled)
                {
                    InstantiateBuildingOperation instantiateBuildingOperation = new InstantiateBuildingOperation(manufacturedStructureData, _loadedShop.transform);
                    instantiateBuildingOperation.Instantiated += OnBuildingInstantiated;
                    parallelInstanceBuildings.AddOperation(instantiateBuildingOperation);

                    // The list is created on first use, so it stays null when no building
                    // qualifies, and Delete checks for that.
                    if (_instantiateBuildingOperations == null) { _instantiateBuildingOperations = new List<InstantiateBuildingOperation>(); }
                    _instantiateBuildingOperations.Add(instantiateBuildingOperation);
                }
            }

            parallelInstanceBuildings.Execute();
            while (!parallelInstanceBuildings.IsDone)
            {
                yield return null;
            }

            parallelInstanceBuildings.RemoveAllOperations();
            parallelInstanceBuildings = null;
        }

        /// <summary>
        /// Passes each actor from the module's event on to VehicleInstantiated subscribers.
        /// </summary>
        private void OnActorInstantiated(Drasario.Racing.Actor.VehicleActor.VehicleActor actor)
        {
            _vehicleInstantiatedEvent?.Invoke(actor);
        }

        /// <summary>
        /// Called by the theme operation when it finishes, possibly after OnExecute has ended.
        /// </summary>
        private void OnThemeInstantiated(IAsyncRef theme)
        {
            if (_themeInstantiatedEvent != null) _themeInstantiatedEvent(theme);
        }

        /// <summary>
        /// Called once per building operation that reports its building.
        /// </summary>
        private void OnBuildingInstantiated(IBuilding building)
        {
            if (_buildingInstantiatedEvent != null) { _buildingInstantiatedEvent(building); }
        }

        /// <summary>
        /// Kept after the vehicle loop so Delete can remove the ActorInstanciated handler. It holds
        /// the last module found.
        /// </summary>
        private PerformanceShopVehicleActorCreationModule _actorCreationModule;
        private PerformanceShopGameMode _loadedShop;
        private PerformanceShopGameModeData _data;
        private GCU3PerformanceShopSaveData _ownerProfile;

        /// <summary>
        /// Keeps the building operations alive past the load so Delete can dispose each one.
        /// </summary>
        private List<InstantiateBuildingOperation> _instantiateBuildingOperations;

        /// <summary>
        /// Backing delegates for the public events. The explicit add and remove accessors route
        /// subscriptions here.
        /// </summary>
        private Action<GCU3PerformanceShopSaveData> _ownerProfileAvailableEvent;
        private Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> _vehicleInstantiatedEvent;
        private Action<IBuilding> _buildingInstantiatedEvent;
        private Action<PerformanceEngineer, IAsyncRef> _engineerInstantiatedEvent;
        private Action<IAsyncRef> _themeInstantiatedEvent;
    }
}
