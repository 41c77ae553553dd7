/*
 * Converts a race, a vehicle list and a post-race handler into what the game mode manager needs to
 * start a countdown race. It produces a GameModeInfo with the Countdown mode id and the scenes the
 * race requires, and GCU3RaceModeData carrying generated player racer data.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.Race
{
	public static class CountdownStarterHelper
	{
		public static void PrepareRaceMode(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
		{
			var requiredSceneModules = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);
        
			gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.Countdown, requiredSceneModules, null, null);
			raceModeData = CreateGameModeData(race, vehicles, postRaceHandler);
		}
		
		private static GCU3RaceModeData CreateGameModeData(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler)
		{
			Dictionary<int, GCU3VehicleSaveData> vehiclesDict;
			// Vehicles are keyed by list index, and only the first two are kept: a list of three
			// yields keys 0 and 1. An empty list throws on vehicles[0].
			if (vehicles.Count > 1)
			{
				vehiclesDict = new Dictionary<int, GCU3VehicleSaveData>(2);
				vehiclesDict[0] = vehicles[0];
				vehiclesDict[1] = vehicles[1];
			}
			else
			{
				vehiclesDict = new Dictionary<int, GCU3VehicleSaveData>(1);
				vehiclesDict[0] = vehicles[0];
			}
			
			var racersData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(vehiclesDict);
			return new GCU3RaceModeData(race, null, null, null, postRaceHandler, true, racersData.ToArray());
		}
	}
}
