/*
 * Starting a time-attack race takes two steps here: PrepareRaceMode first asks
 * GCU3RaceModeStarterHelper for the race's required scene paths and wraps them in a game-mode info
 * tagged TimeAttack, then CreateGameModeData turns the player's vehicles into racer data. The
 * race, the post-race handler and that racer data end up in one GCU3RaceModeData. Both results
 * leave through out parameters, so the caller gets the two objects together.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Race;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// Builds the game-mode info and race-mode data used to start a time-attack race.
    /// </summary>
    public static class TimeAttackStarterHelper
    {
        public static void PrepareRaceMode(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
        {
            // Scene paths depend only on the race, so they are computed before, and separately
            // from, the vehicle data.
            var countDownGameModeScenePaths = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);
            
            // Common Game mode parameters
            gameModeInfo = new GameModeInfo(
                GCU3SpecificGameModes.TimeAttack,
                countDownGameModeScenePaths,
                null);
            
            raceModeData = CreateGameModeData(race, vehicles, postRaceHandler);
        }

        /// <summary>
        /// Uses at most the first two vehicles, under keys 0 and 1; an empty list throws when
        /// vehicles[0] is read.
        /// </summary>
        private static GCU3RaceModeData CreateGameModeData(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler)
        {
            Dictionary<int, GCU3VehicleSaveData> playerCarData;
            // Two or more vehicles give a two-entry map, and any beyond the second are dropped.
            // One vehicle gives a one-entry map.
            if (vehicles.Count > 1)
            {
                playerCarData = new Dictionary<int, GCU3VehicleSaveData>(2)
                {
                    [0] = vehicles[0],
                    [1] = vehicles[1]
                };
            }
            else
            {
                playerCarData = new Dictionary<int, GCU3VehicleSaveData>(1)
                {
                    [0] = vehicles[0]
                };
            }

            // The indexed map is turned into player racer data and then copied into an array for
            // the race-mode data.
            var playerData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(playerCarData);

            return new GCU3RaceModeData(
                race,
                null,
                null,
                null,
                postRaceHandler,
                true,
                playerData.ToArray()
            );
        }
    }
}
