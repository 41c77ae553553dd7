/*
 * Builds traffic vehicles for a race mode through asynchronous operations.
 * ScheduleTrafficVehiclesCreation picks car types and vehicle presets with
 * TrafficCarModuleHelpers, turns each preset into save data and passes the lists to
 * CreateTrafficActors, which starts one creation operation per car and groups them in a
 * ParallelAsyncOperations. Each creation is delegated to the TrafficActorCreationModule submodule.
 * When an operation finishes, OnTrafficActorCreated raises OnTrafficActorCreatedEvent and
 * registers the new actor with the game mode's TrafficManagementModule. The helper module
 * references are looked up on first use and cached.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.RaceMode.Traffic;
using Drasario.GCU3.Traffic;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Game;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    public sealed class RaceModeTrafficVehicleCreationModule : IGameModeModule
    {
        private TrafficActorCreationModule _trafficActorCreationModule = null;
        public TrafficActorCreationModule TrafficActorCreationModule
        {
            get
            {
                // A failed lookup logs an error and returns null, and the field stays null, so the
                // next access searches again.
                if (_trafficActorCreationModule == null
                    && !TryGetFirstSubModuleOfType(out _trafficActorCreationModule))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, $"This module should have a submodule of type {nameof(TrafficActorCreationModule)}");
                }

                return _trafficActorCreationModule;
            }
        }

        private IRacerCreationModule _racerCreationModule = null;
        public IRacerCreationModule RacerCreationModule
        {
            get
            {
                if (_racerCreationModule == null
                    && !TryGetFirstSubModuleOfType(out _racerCreationModule))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, $"This module should have a submodule of type {nameof(IRacerCreationModule)}");
                }

                return _racerCreationModule;
            }
        }

        private IRaceStartPlacingModule _raceStartPlacingModule = null;
        public IRaceStartPlacingModule RaceStartPlacingModule
        {
            get
            {
                // This one is searched among the game mode's modules, not among this module's
                // submodules.
                if (_raceStartPlacingModule == null
                    && !GameMode.TryGetFirstModuleOfType(out _raceStartPlacingModule))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, "No IRaceStartPlacingModule found");
                }

                return _raceStartPlacingModule;
            }
        }

        private Action<TrafficActor> _onTrafficActorCreated;
        public event Action<TrafficActor> OnTrafficActorCreatedEvent
        {
            add
            {
                // Removing before adding means that subscribing the same handler twice leaves a
                // single subscription, so it runs once per created actor.
                _onTrafficActorCreated -= value;
                _onTrafficActorCreated += value;
            }
            remove
            {
                _onTrafficActorCreated -= value;
            }
        }

        public RaceModeTrafficVehicleCreationModule(IGameMode gameMode)
            : base(gameMode)
        {
        }

        public override void Delete()
        {
            base.Delete();
        }

        #region Cars creation methods
        /// <summary>
        /// saveDatas and trafficCarTypes are read by the same index i, so entry i of each describes
        /// car i, and both lists need at least actorsToSpawnCount entries. A count of zero returns
        /// a group with no operations added.
        /// </summary>
        public IAsyncOperation CreateTrafficActors(int actorsToSpawnCount, TrafficActor trafficActor, List<VehicleSaveData> saveDatas, List<TrafficCarType> trafficCarTypes, Vector3 spawnPosition, Vector3 spawnEulerAngles, object additionalData = null)
        {
            ParallelAsyncOperations parallelAsyncOperations = new ParallelAsyncOperations();

            for (int i = 0; i < actorsToSpawnCount; i++)
            {
                parallelAsyncOperations.AddOperation(CreateTrafficActor(trafficActor, saveDatas[i], trafficCarTypes[i], spawnPosition, spawnEulerAngles, additionalData));
            }

            return parallelAsyncOperations;
        }

        public IAsyncOperation ScheduleTrafficVehiclesCreation(TrafficActor trafficActor, TrafficSettings trafficSettings, int maxCarCount)
        {
            List<TrafficCarType> trafficCarTypesToSpawn = TrafficCarModuleHelpers.GetTrafficCarTypesToSpawn(trafficSettings.TrafficCarSpawnSettings, maxCarCount);
            List<VehiclePreset> vehiclePresetsToSpawn = TrafficCarModuleHelpers.GetVehiclePresetsToSpawn(trafficSettings, trafficCarTypesToSpawn, maxCarCount);

            List<VehicleSaveData> vehicleSaveDatas = new List<VehicleSaveData>();
            // vehiclePresetsToSpawn must hold at least maxCarCount presets. The cast throws
            // InvalidCastException if a preset generates save data of another type.
            for (int i = 0; i < maxCarCount; i++)
            {
                VehiclePreset trafficVehiclePreset = vehiclePresetsToSpawn[i];
                vehicleSaveDatas.Add((VehicleSaveData)trafficVehiclePreset.GenerateVehicleSaveData());
            }

            // Every car is built at the world origin with zero rotation and no additional data.
            return CreateTrafficActors(maxCarCount, trafficActor, vehicleSaveDatas, trafficCarTypesToSpawn, Vector3.zero, Vector3.zero);
        }

        private IAsyncOperation CreateTrafficActor(TrafficActor trafficActor, VehicleSaveData saveData, TrafficCarType trafficCarType, Vector3 spawnPosition, Vector3 spawnEulerAngles, object additionalData = null)
        {
            // The given trafficActor's GameObject serves as the prefab for every car, and each car
            // gets its own save data and car type.
            TrafficActorBuildParameters actorBuildParameters = CreateTrafficActorBuildParametersData(trafficActor.gameObject, saveData, trafficCarType, spawnPosition, spawnEulerAngles, additionalData);

            IAsyncOperation actorCreationOperation = CreateActorAsyncOperation(actorBuildParameters);
            // The handler removes itself when it runs, so a finished operation keeps no reference
            // back to this module.
            actorCreationOperation.Done += OnTrafficActorCreated;
            return actorCreationOperation;
        }

        private IAsyncOperation CreateActorAsyncOperation(TrafficActorBuildParameters actorBuildParameters)
        {
            return TrafficActorCreationModule.CreateActorAsyncOperation<TrafficActorBuilderRequest>(actorBuildParameters);
        }

        private TrafficActorBuildParameters CreateTrafficActorBuildParametersData(GameObject actorPrefab, VehicleSaveData trafficVehicleSaveData, TrafficCarType trafficCarType, Vector3 spawnPosition, Vector3 spawnEulerAngles, object additionalData)
        {
            // The cast throws if the game mode is not a RaceMode. New actors are parented under
            // GameObjectRoot, or under the race mode's own transform when that root is unset.
            Drasario.Racing.Game.RaceMode raceMode = (Drasario.Racing.Game.RaceMode)GameMode;
            Transform raceModeRoot = raceMode.GameObjectRoot != null ? raceMode.GameObjectRoot : raceMode.transform;

            IRaceStartPlacingModule raceStartingPlacingModule = RaceStartPlacingModule;

            return new TrafficActorBuildParameters(actorPrefab,
                                                   trafficVehicleSaveData, trafficCarType,
                                                   "Traffic",
                                                   spawnPosition, spawnEulerAngles,
                                                   useFrontPosition: false,
                                                   parentTransform: raceModeRoot,
                                                   destroyMergedMeshes: true);
        }

        private void OnTrafficActorCreated(IAsyncOperation asyncOperation)
        {
            asyncOperation.Done -= OnTrafficActorCreated;

            // An operation of another type is logged and dropped, so neither the event nor the
            // traffic registration happens for it.
            if (!(asyncOperation is TrafficActorCreationAsyncOperation trafficActorCreationAsyncOperation))
            {
                IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, "The async operation is not of the right type");
                return;
            }

            TrafficActor trafficActor = trafficActorCreationAsyncOperation.TrafficActor;

            // Listeners are notified before registration, so they still run when no
            // TrafficManagementModule exists.
            _onTrafficActorCreated?.Invoke(trafficActor);

            if (!GameMode.TryGetFirstModuleOfType(out TrafficManagementModule trafficManagementModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.Traffic>(GetType().Name, $"The RaceMode should have a {nameof(TrafficManagementModule)}");
                return;
            }

            trafficManagementModule.TryAddTrafficActor(trafficActor);
        }
        #endregion
    }
}
