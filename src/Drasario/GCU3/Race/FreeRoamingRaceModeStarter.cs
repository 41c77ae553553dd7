/*
 * Starts a free roaming game mode from values set on the component. It resolves the configured
 * race from the races catalog, builds vehicle save data from the player preset, and duplicates
 * that entry for a second player when split screen is on. It then prepares the mode data with a
 * free play post-race handler and hands both results to the game mode manager.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using UnityEngine;
using Drasario.Racing.Catalogs;
using Drasario.Common;

namespace Drasario.GCU3.Race
{
    /// <summary>
    /// This class is the preferred way to start a free roaming race mode.
    /// It will determine which scenes need to be loaded and the correct game mode to start.
    /// </summary>
    [UseVisualElements]
    public sealed class FreeRoamingRaceModeStarter : IRaceModeStarter
    {
        #region Private fields
        /// <summary>
        /// Must be set to a race id in the inspector; it defaults to UniqueId.Invalid.
        /// </summary>
        [Header("Race")]
        [SerializeField, UniqueIdLinker(typeof(IRaceDescription))]
        private UniqueId _raceUniqueId = UniqueId.Invalid;
        
        /// <summary>
        /// When true, the vehicle list gets two entries, which makes the helper build two player
        /// racers.
        /// </summary>
        [SerializeField]
        private bool _isSplitscreen = false;

        [Header("Vehicle")]
        [SerializeField]
        private VehiclePreset _playerVehiclePreset = null;

        #endregion

        #region Public methods

        /// <summary>
        /// Starting a whole new raceMode.
        /// </summary>
        public override async void StartRaceMode()
        {
            RaceDescription raceDescription = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<RacesCatalog>().GetDescription(_raceUniqueId);

            var saveData = _playerVehiclePreset.GenerateVehicleSaveData();

            List<GCU3VehicleSaveData> vehicles;
            if (_isSplitscreen)
            {
                vehicles = new List<GCU3VehicleSaveData>(2);
                vehicles.Add(saveData);
                // The same object reference as the first entry, not a second generated save data.
                vehicles.Add(saveData);
            }
            else
            {
                vehicles = new List<GCU3VehicleSaveData>(1);
                vehicles.Add(saveData);
            }

            FreeRoamingStarterHelper.PrepareRaceMode(new GCU3Race(raceDescription), vehicles, new FreePlayPostRaceHandler(), out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo);

            // The caller regains control at this await; the mode start finishes later.
            await BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.StartGameMode(gameModeInfo, raceModeData);
        }
        #endregion
    }
}
