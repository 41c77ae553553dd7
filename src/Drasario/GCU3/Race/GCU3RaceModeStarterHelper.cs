/*
 * Static helpers for setting up a race. They build racer data for local players, build an AI
 * opponent from an event's story character, pick a random localized name, and list the scenes a
 * race needs. Players are numbered in the order the dictionary is enumerated. With more than one
 * player, each player gets the device of the PlayerInput at their index and split-screen racer
 * data. A single player gets the main device and standard player data. Opponent creation resolves
 * characters through catalogs and returns false when the event, index or character vehicle cannot
 * be resolved.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Localization;
using Drasario.Game.Actor.Controller;
using Drasario.GCU3.AI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.InputController;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Catalogs.Ai;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Vehicle;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Race
{
	public static class GCU3RaceModeStarterHelper
	{
		public static List<IRacerData> GeneratePlayerRacerData(Dictionary<int, GCU3VehicleSaveData> playerData)
		{
			// More than one entry means split-screen. A single entry uses InputManager's main
			// device instead of a per-player device.
			bool playerSplitscreen = playerData.Count > 1;
			var playersRacerData = new List<IRacerData>(playerData.Count);
			var playerIndex = 0;
			// playerIndex counts entries in enumeration order and is reused for the input device,
			// the creation data index and the player name. The dictionary key feeds the placement
			// data.
			foreach (var playerRacerId in playerData)
			{
				var racerId = playerRacerId.Key;
				var vehicleData = playerRacerId.Value;

				var inputDevice = playerSplitscreen ? PlayerInput.GetPlayerByIndex(playerIndex).GetDevice<InputDevice>()
					: InputManager.Instance.MainDevice;

				if (!BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer
					    .TryGetSettings(out GameControllerSettings playerControllerSettings))
				{
					IDrasarioLogger.LogError<GCU3Tags.RaceModes.Countdown>($"GameControllerSettings not found in GameSettingsContainer !");
				}

				var playerControls = new Drasario.Racing.Game.PlayerControls(
					new GameControllerConfig(playerControllerSettings.VehicleControllerSettings),
					playerControllerSettings.VehicleControllerSettings);

				var defaultSkillsId = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
					.GetCatalog<VehicleAiSkillsCatalog>().Data.Configuration.DefaultSkillProfileId;
				// Players get AI creation settings built with 1 and the skills catalog's default
				// skill profile id.
				var defaultSkillProfileSettings = new AiSkillProfileSettings(1, (int)defaultSkillsId);
				var aiCreationSettings = new RacerAiCreationSettings
				{
					AiSettingsPresetId = UniqueId.Invalid,
					AiSkillProfileSettings = defaultSkillProfileSettings,
					IsAiAvoidingOpponents = true,
				};
				var playerInputController = new GCU3VehicleInputController(0, 0, 0);
				var creationData = new RacerCreationData(playerIndex, true, false, RacerNetworkSettings.Local,
					false, false, aiCreationSettings);
				var dynamicsProfile = new VehicleDynamicsProfile(default(VehiclePhysicsDescription.DynamicsMode),
					true, false, true, true, true, playerInputController, null, 1f);
				var placementData = new RacerPlacementData(racerId);
				var playerName = GCU3UIHelper.GetPlayerName(playerSplitscreen, playerIndex);

				if (playerSplitscreen)
				{
					playersRacerData.Add(new SplitscreenPlayerRacerData(playerIndex, RacerViewType.Split,
						vehicleData, dynamicsProfile, creationData, playerName, inputDevice, playerControls,
						playerInputController, placementData, null));
				}
				else
				{
					playersRacerData.Add(new PlayerRacerData(vehicleData,
						dynamicsProfile, creationData, playerName, inputDevice, playerControls, playerInputController,
						placementData));
				}

				++playerIndex;
			}

			return playersRacerData;
		}

		public static bool TryCreateStoryOpponent(EventDescription eventDescription, RacerPlacementSlot placementSlot, int opponentIndex,
			out OpponentRacerData storyOpponentData)
		{
			storyOpponentData = null;

			// Returns false for a null event, an empty vehicle list, or an index past the list,
			// for example opponentIndex 2 with two racing vehicles.
			if (eventDescription == null || eventDescription.RacingVehicles.Count == 0
				|| eventDescription.RacingVehicles.Count <= opponentIndex)
			{
				return false;
			}

			var charactersCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
				.GetCatalog<CharacterCatalog>();

			var characterWithVehicle = eventDescription.RacingVehicles[opponentIndex];

			var characterDescription = charactersCatalog.GetDescription(characterWithVehicle.CharacterUniqueId);

			var characterRacingDescription = characterDescription.CharacterRacingDescription;
			if (characterRacingDescription != null &&
			    characterRacingDescription.TryGetCharacterVehicle(characterWithVehicle.CharacterVehicleUniqueId,
				    out var characterVehicleDescription))
			{
				GCU3IAParameters iaParameters = characterVehicleDescription.IAParameters;
				// An invalid skills id becomes 0. That logs an error, but the opponent is still
				// built with skills id 0.
				int iaSkillsId = iaParameters.IaSkillsId == UniqueId.Invalid ? 0 : (int)iaParameters.IaSkillsId;
				if (iaSkillsId == 0)
				{
					UnityEngine.Debug.LogError($"Invalid skill for character: {characterWithVehicle.CharacterUniqueId} - {characterDescription.Name}. Set to default value.");
				}
				var aiSkillProfileSettings = new AiSkillProfileSettings(iaParameters.IaSkillLevel, iaSkillsId);
				var aiCreationSettings = new RacerAiCreationSettings
				{
					AiSettingsPresetId = iaParameters.IaSettingsId,
					AiSkillProfileSettings = aiSkillProfileSettings,
					IsAiAvoidingOpponents = true,
				};
				// The creation index is offset by one, so opponent 0 is created with index 1.
				var creationData = new RacerCreationData(opponentIndex + 1, false, true, RacerNetworkSettings.Local,
					true, true, aiCreationSettings);
				// The opponent is placed using the lower slot of the given placement slot.
				var placementData = new RacerPlacementData(placementSlot.TryGetLowerSlot());
				var dynamicsProfile = new VehicleDynamicsProfile(default(VehiclePhysicsDescription.DynamicsMode),
					false, true, true, true, true, null, null, 1f);

				storyOpponentData = new OpponentRacerData(
					characterVehicleDescription.VehicleConfiguration.GenerateVehicleSaveData(),
					dynamicsProfile,
					creationData,
					characterDescription.Name.Text,
					placementData);

				return true;
			}

			// Also returns false when the character has no racing description or lacks the
			// requested vehicle.
			return false;
		}

        /// <summary>
        /// Draws random entries until one has non-empty text, removing every drawn entry from the
        /// caller's list. For a list holding "" and "A", drawing "" first removes it and the next
        /// draw returns "A". An exhausted list yields an empty string.
        /// </summary>
        public static string GetRandomNameInList(List<LocalizedString> randomNames)
        {
            string selectedName = string.Empty;

            while(string.IsNullOrEmpty(selectedName) && randomNames.Count > 0)
            {
                var randIndex = UnityEngine.Random.Range(0, randomNames.Count);

                selectedName = randomNames[randIndex].Text;

                randomNames.RemoveAt(randIndex);
            }

            return selectedName;
        }

        /// <summary>
        /// Returns null if the track is not found, and only the track scene if the topology is not
        /// found. Otherwise the order is the topology scene, then the track scene, then any
        /// additional scenes, for example topology, track, extra1, extra2.
        /// </summary>
        public static List<string> ComputeRequiredScenes(Drasario.Racing.Catalogs.IRace race)
		{
			var trackUid = race.TrackUID;
			if (!(IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(in trackUid, out var trackDescription)))
			{
				return null;
			}

			var neededScenes = new List<string>
			{
				trackDescription.TrackSceneName
			};

			var topologyUid = trackDescription.Topology;
			if (!(IBuildableCatalog<TopologiesCatalog, TopologiesCatalogData, TopologyDescription>.TryRetrieveDescription(
				    in topologyUid, out var topologyDescription)))
			{
				return neededScenes;
			}

			neededScenes.Insert(0, topologyDescription.SceneName);

			var additionalScenes = topologyDescription.AdditionalScenes;
			if (additionalScenes != null && additionalScenes.Count > 0)
			{
				neededScenes.AddRange(additionalScenes);
			}

			return neededScenes;
		}
	}
}
