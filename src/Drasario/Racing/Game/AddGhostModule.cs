/*
 * Builds ghost opponents for a race mode and hands their creation to the race mode's vehicle
 * creation module. Each public AddGhost overload either runs the creation at once in its own
 * operation queue, or appends it to a queue the caller owns so it runs when that caller executes
 * the queue. A bare vehicle model id is first wrapped into vehicle save data, so every overload
 * reaches the same builder, which makes one opponent entry per requested ghost.
 */
using Drasario.Core.Localization;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using System.Collections.Generic;
using static Drasario.Racing.Game.RaceMode;

namespace Drasario.Racing.Game
{
	public class AddGhostModule : IGameModeModule
	{
		/// <summary>
		/// Shared by every instance and pre-incremented once per ghost, so racer ids keep rising
		/// across calls and instances: the first ghost built gets 26864, the next 26865.
		/// </summary>
		private static int ID_BASE = 26863;
		public AddGhostModule(IGameMode gameMode) : base(gameMode)
		{ }

		// parameters are not refs so that _gameModeOperations are not left null or undisposed
		public void AddGhost(int ghostNumber, bool isHeroGhost, UniqueId vehicleModelId, string ghostName = null)
		{
			QueuedAsyncOperations _gameModeOperations = new QueuedAsyncOperations();
			_gameModeOperations.AddOperation(GetCreateGhostOperation(ghostNumber, isHeroGhost, vehicleModelId, ghostName));
			_gameModeOperations.Execute();
		}

		/// <summary>
		/// Only enqueues the creation; nothing is built until the caller executes asyncOperations,
		/// which lets ghost creation join a game mode's start-up queue.
		/// </summary>
		public void AddGhost(int ghostNumber, bool isHeroGhost, UniqueId vehicleModelId, ref QueuedAsyncOperations asyncOperations, string ghostName = null)
		{
			IAsyncOperation createGhosts = GetCreateGhostOperation(ghostNumber, isHeroGhost, vehicleModelId, ghostName);
			asyncOperations.AddOperation(createGhosts);
		}

		public void AddGhost(int ghostNumber, bool isHeroGhost, VehicleSaveData vehicleSaveData, string ghostName = null)
		{
			QueuedAsyncOperations asyncOperations = new QueuedAsyncOperations();
			asyncOperations.AddOperation(GetCreateGhostOperation(ghostNumber, isHeroGhost, vehicleSaveData, ghostName));
			asyncOperations.Execute();
		}

		public void AddGhost(int ghostNumber, bool isHeroGhost, VehicleSaveData vehicleSaveData, ref QueuedAsyncOperations asyncOperations, string ghostName = null)
		{
			IAsyncOperation createGhosts = GetCreateGhostOperation(ghostNumber, isHeroGhost, vehicleSaveData, ghostName);
			asyncOperations.AddOperation(createGhosts);
		}

		private IAsyncOperation GetCreateGhostOperation(int ghostNumber, bool isHeroGhost, UniqueId vehicleModelId, string ghostName)
		{
			// The second id is left at its default value, so the ghost gets the given model with
			// no other save data set.
			VehicleSaveData vehicleSaveData = new VehicleSaveData(vehicleModelId, default(UniqueId));
			return GetCreateGhostOperation(ghostNumber, isHeroGhost, vehicleSaveData, ghostName);
		}

		private IAsyncOperation GetCreateGhostOperation(int ghostNumber, bool isHeroGhost, VehicleSaveData vehicleSaveData, string ghostName)
		{
			IRaceModeVehiclesCreationModule raceModeVehiclesCreationModule;
			// Without a vehicle creation module, null is returned instead of an operation.
			if(GameMode.TryGetFirstModuleOfType<IRaceModeVehiclesCreationModule>(out raceModeVehiclesCreationModule) == false)
			{
				IDrasarioLogger.LogError<RacingTags.Ghost>(GetType().Name, $"Trying to add ghost but no RaceModeVehiclesCreationModule found");
				return null;
			}

			// One placement, dynamics profile and AI settings object is built once and shared by
			// every ghost entry; the AI settings use no preset and turn opponent avoidance off.
			List<OpponentRacerData> opponentsData = new List<OpponentRacerData>();
			VehicleDynamicsProfile vehicleDynamicsProfile = new VehicleDynamicsProfile(VehiclePhysicsDescription.DynamicsMode.Normal);
			RacerPlacementData racerPlacementData = new RacerPlacementData(0);
			RacerAiCreationSettings racerAiCreationSettings = new RacerAiCreationSettings()
			{
				AiSettingsPresetId = Core.UniqueId.Invalid,
				AiSkillProfileSettings = Drasario.Ai.DOTS.AiSkillProfileSettings.NULL,
				IsAiAvoidingOpponents = false
			};
			for(int i = 0; i < ghostNumber; i++)
			{
				RacerCreationData racerCreationData = new RacerCreationData(++ID_BASE, false, isHeroGhost, RacerNetworkSettings.Local, true, false, racerAiCreationSettings);
				// A null ghostName gives each ghost its own random name, while a given name is
				// reused for all of them.
				string ghostNameUsed = ghostName ?? NameTools.GetRandomName();
				OpponentRacerData opponentRacerData = new OpponentRacerData(vehicleSaveData, vehicleDynamicsProfile, racerCreationData, ghostNameUsed, racerPlacementData);
				opponentsData.Add(opponentRacerData);
			}
			RaceMode raceMode = GameMode as RaceMode;
			// Every entry uses the race mode's ghost prefab; the last argument pairs the mode's
			// multiplayer flag with true.
			return raceModeVehiclesCreationModule.CreateOpponentsVehicles(opponentsData, raceMode.GhostPrefab, new(raceMode.RaceModeData.IsMultiplayer(), true));
		}
	}
}
