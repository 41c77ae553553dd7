/*
 * Starts a gentle run from inspector settings: a race unique id, a splitscreen flag and one
 * vehicle preset. The starter looks up the race description, generates vehicle save data from the
 * preset and puts it in a list with one or two entries. The helper turns that list into required
 * scenes, game mode info and race mode data. The starter then awaits the game mode manager's
 * StartGameMode with the result. The helper is public and static, so other callers can prepare the
 * same data with their own race and post-race handler.
 */
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.GCU3.Vehicle;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Racing.Racer;
using Drasario.Racing.Game;

namespace Drasario.GCU3.Race
{
    [UseVisualElements]
    public sealed class GentleRunRaceModeStarter : IRaceModeStarter
    {
        [Header("Race")]
        [SerializeField, UniqueIdLinker(typeof(Drasario.Racing.Catalogs.IRaceDescription))]
        private UniqueId _raceUniqueId = UniqueId.Invalid;
        [SerializeField]
        private bool _isSplitscreen;

        [Header("Vehicle")]
        [SerializeField]
        private VehiclePreset _playerVehiclePreset;
        /// <summary>
        /// Declared async void, so callers cannot await it. The method returns to its caller at the
        /// first await, while StartGameMode is still running.
        /// </summary>
        public override async void StartRaceMode()
        {
            var raceCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<RacesCatalog>();
            var raceDescription = raceCatalog.GetDescription(_raceUniqueId);

            GCU3VehicleSaveData vehicleSaveData = _playerVehiclePreset.GenerateVehicleSaveData();
            List<GCU3VehicleSaveData> vehiclesSaveData;
            // In splitscreen both players get the same save data value generated from the single
            // preset.
            if (_isSplitscreen)
            {
                vehiclesSaveData = new List<GCU3VehicleSaveData>(2)
                {
                    vehicleSaveData,
                    vehicleSaveData
                };
            }
            else
            {
                vehiclesSaveData = new List<GCU3VehicleSaveData>(1)
                {
                    vehicleSaveData
                };
            }

            GentleRunStarterHelper.PrepareRaceMode(new GCU3Race(raceDescription), vehiclesSaveData, new FreePlayPostRaceHandler(), out GCU3RaceModeData gameModeData, out GameModeInfo gameModeInfo);
            
            await BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.StartGameMode(gameModeInfo, gameModeData);
        }
    }

    public static class GentleRunStarterHelper
    {
        /// <summary>
        /// Computes the required scenes from the race, tags the info with the GentleRun mode id and
        /// builds the race mode data. The caller receives both results through the out parameters.
        /// </summary>
        public static void PrepareRaceMode(
            GCU3Race race,
            List<GCU3VehicleSaveData> vehicles,
            IPostRaceHandler postRaceHandler,
            out GCU3RaceModeData raceModeData,
            out GameModeInfo gameModeInfo,
            bool useCinematicIntro = false)
        {
            List<string> list = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);

            gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.GentleRun, list, null);
            raceModeData = CreateGameModeData(race, vehicles, postRaceHandler, useCinematicIntro);
        }

        private static GCU3RaceModeData CreateGameModeData(
            GCU3Race race,
            List<GCU3VehicleSaveData> vehicles,
            IPostRaceHandler postRaceHandler,
            bool useCinematicIntro)
        {
            _ = race.RaceModeSetup;

            Dictionary<int, GCU3VehicleSaveData> vehicleDictionary;

            // Only the first two vehicles are used, keyed 0 and 1. A list of three keeps entries 0
            // and 1 and drops the third. An empty list throws at vehicles[0].
            if (vehicles.Count > 1)
            {
                vehicleDictionary = new Dictionary<int, GCU3VehicleSaveData>(2);
                vehicleDictionary[0] = vehicles[0];
                vehicleDictionary[1] = vehicles[1];
            }
            else
            {
                vehicleDictionary = new Dictionary<int, GCU3VehicleSaveData>(1);
                vehicleDictionary[0] = vehicles[0];
            }

            // The dictionary keys 0 and 1 are the player slots whose racer data is generated. The
            // resulting array becomes the race's racer list.
            List<IRacerData> racersData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(vehicleDictionary);
            return new GCU3RaceModeData(race, null, null, null, postRaceHandler, true, racersData.ToArray());
        }
    }
}
