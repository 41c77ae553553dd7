/*
 * Fills the car dealer's stations before the game mode starts. At pre-start it queues one
 * operation that reads the dealer's vehicle preset bank and walks presets and stations together
 * room by room. For each placed preset it builds a SetupCarDealerStationOperation that either
 * spawns the vehicle or, when the mapper module does not list the model as available, loads its
 * cover. These run in parallel, and a TaskCompletionSource holds the queued operation open until
 * they report done. Delete deletes every setup operation and drops the done handler.
 */
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.StoreCommon;
using Drasario.StoreContent;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.GameModes.CarDealer
{
    public sealed class CarDealerStationModule : IGameModeModule
    {
        private CarDealerGameModeSettings _settings = null;
        private List<SetupCarDealerStationOperation> _setupCarDealerStationOperations = null;
        private ParallelAsyncOperations _parallelOperations = null;
        /// <summary>
        /// Completed by OnCarDealerStationOperationsDone and awaited at the end of
        /// CreateAndExecuteStationOperations.
        /// </summary>
        private TaskCompletionSource<bool> _operationsTCS = null;

        public CarDealerStationModule(IGameMode gameMode, CarDealerGameModeSettings settings) : base(gameMode)
        {
            _settings = settings;
            _parallelOperations = new ParallelAsyncOperations();
        }

        public override void Delete()
        {
            _settings = null;
            if (_setupCarDealerStationOperations != null)
            {
                foreach (var op in _setupCarDealerStationOperations)
                {
                    op.Delete();
                }
                _setupCarDealerStationOperations.Clear();
                _setupCarDealerStationOperations = null;
            }

            if (_parallelOperations != null)
            {
                _parallelOperations.Done -= OnCarDealerStationOperationsDone;
                _parallelOperations = null;
            }

            _operationsTCS = null;

            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // Wrapping the task as a coroutine lets the game mode's start queue wait for the
            // stations to be set up.
            var carDealerStationOperationsOp = new IAsyncOperation(CreateAndExecuteStationOperations().AsCoroutine(), "CreateAndExecuteCarDealerStationOperations");
            gameModeRequiredOperations.AddOperation(carDealerStationOperationsOp);
        }

        private async Task CreateAndExecuteStationOperations()
        {
            TrueSingleton<StoreSingleton>.Instance.TryGetService(out IContentStoreService contentStoreService);

            VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            // The dealer description comes from the game mode data's dealer id and names the
            // preset bank to use.
            CarDealerDescription carDealerDescription = DatabaseManager.Instance.GetCatalog<CarDealerCatalog>().GetDescription((GameMode.Data as CarDealerGameModeData).CarDealerUId);
            DatabaseManager.Instance.GetScriptableObject<VehiclePresetBankContainer>().TryGetVehiclePresetBank(carDealerDescription.VehicleBankUId, out VehiclePresetBank bank);

            int vehiclePresetCount = bank.PresetCount;

            int roomCount = _settings.StationsByRoom.Count;
            int roomIndex = 0;
            int stationIndex = 0;

            // Cursor over rooms and stations, advanced only when a preset is placed. Example with
            // two rooms of 2 and 1 stations and four presets: presets 0 and 1 fill room 0. Preset
            // 2 finds station index 2 past room 0, so the index is stepped back, the room moves on
            // and preset 2 is retried in room 1. Preset 3 then runs past room 1, the room index
            // reaches 2, and the loop warns and stops.
            for (int vehiclePresetIndex = 0; vehiclePresetIndex < vehiclePresetCount; ++vehiclePresetIndex)
            {
                if (roomIndex >= roomCount)
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.CarDealer>(nameof(CarDealerStationModule), $"Trying to spawn more vehicle than place available", null);
                    break;
                }

                int stationsInThisRoomCount = _settings.StationsByRoom[roomIndex].Stations.Count;
                if (stationIndex >= stationsInThisRoomCount)
                {
                    --vehiclePresetIndex;
                    ++roomIndex;
                    stationIndex = 0;
                    continue;
                }

                var preset = bank.GetVehicleAtIndex(vehiclePresetIndex);

                CarDealerStation station = _settings.StationsByRoom[roomIndex].Stations[stationIndex];

                // A model locked by DLC is skipped without using up the station, so the next
                // preset goes there.
                if (await DLCVehicleHelper.IsVehicleLockedByDLC(vehicleCatalog.FindVehicleModel(preset.ModelUniqueId).VehicleDescription, contentStoreService))
                {
                    continue;
                }

                SetupCarDealerStationOperation carDealerStationOperation;
                // Without the mapper module, every preset is spawned. With it, only models in its
                // available list are spawned; other stations get a null preset plus the model's
                // cover reference.
                if (GameMode.TryGetFirstModuleOfType<CarDealerVehicleMapperModule>(out var mapModule))
                {
                    GCU3VehicleSaveData saveData = preset.GenerateVehicleSaveData();
                    // Vehicle is available
                    if (mapModule.AvailableVehicleModelUIds.Contains(saveData.ModelDescUniqueID))
                    {
                        carDealerStationOperation = new SetupCarDealerStationOperation(preset, station);
                    }
                    // Vehicle is locked
                    else
                    {
                        var cover = saveData.VehicleModel.VehicleDescription.GetExtension<CoverVehicleDescriptionExtension>().CoverAddressableRef;
                        carDealerStationOperation = new SetupCarDealerStationOperation(null, station, cover);
                    }
                }
                else
                {
                    carDealerStationOperation = new SetupCarDealerStationOperation(preset, station);
                }

                ++stationIndex;

                // Created lazily, so the list stays null if no preset was placed.
                _setupCarDealerStationOperations ??= new List<SetupCarDealerStationOperation>();
                _setupCarDealerStationOperations.Add(carDealerStationOperation);
                _parallelOperations.AddOperation(carDealerStationOperation);
            }

            _operationsTCS = new TaskCompletionSource<bool>();

            _parallelOperations.Done += OnCarDealerStationOperationsDone;
            _parallelOperations.Execute();

            await _operationsTCS.Task;
            _operationsTCS = null;
        }

        /// <summary>
        /// Unhooks the handler and releases the awaited task. SetResult is skipped when the source
        /// has already been cleared.
        /// </summary>
        private void OnCarDealerStationOperationsDone(IAsyncOperation operation)
        {
            operation.Done -= OnCarDealerStationOperationsDone;
            _operationsTCS?.SetResult(true);
        }
    }
}
