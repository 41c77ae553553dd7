using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Store;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    /// <summary>
    /// This class is the preferred way to start a free roaming race mode.
    /// It will determine which scenes need to be loaded and the correct game mode to start.
    /// </summary>
    public sealed class FreeRoamingStarterHelper
    {
        #region Public methods

        /// <summary>
        /// Preparing a new free roaming race mode.
        /// </summary>
        public static void PrepareRaceMode(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
        {
            // The scene list is derived from the race alone, as in the duel helper.
            List<string> sceneNames = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);
            gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.FreeRoaming, sceneNames, null, null);

            raceModeData = CreateGameModeData(race, vehicles, postRaceHandler);
        }

        private static GCU3RaceModeData CreateGameModeData(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler)
        {
            Dictionary<int, GCU3VehicleSaveData> vehiclesSaveData = null;
            // At most two vehicles are used, keyed 0 and 1; an empty list throws on vehicles[0].
            if (vehicles.Count > 1)
            {
                vehiclesSaveData = new Dictionary<int, GCU3VehicleSaveData>(2);
                vehiclesSaveData[0] = vehicles[0];
                vehiclesSaveData[1] = vehicles[1];
            }
            else
            {
                vehiclesSaveData = new Dictionary<int, GCU3VehicleSaveData>(1);
                vehiclesSaveData[0] = vehicles[0];
            }

            var racersData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(vehiclesSaveData);

            return new GCU3RaceModeData(race, null, null, null, postRaceHandler, true, racersData.ToArray());
        }
        #endregion
    }
}
