/*
 * Builds and launches a free-play classic race. The starter reads an inspector-chosen race and
 * vehicle preset and makes one player save entry, or two in splitscreen. ClassicStarterHelper then
 * computes the scenes to load and assembles GCU3RaceModeData, and GameModeManager starts the
 * Classic game mode with both. The helper places players on the starting grid through an
 * index-to-vehicle map, then fills the rest with AI opponents from the setup's preset bank, named
 * from the track country's name bank. GCU3RaceEndUIState is a game-mode state that shows the
 * end-of-race menu, loading its prefab on demand, and ends itself once that menu is hidden.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using UnityEngine;
using Drasario.Racing.Game;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Vehicle.Profile;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle.Save;
using Drasario.GCU3.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.Game.Camera;

namespace Drasario.GCU3.Race
{
    [UseVisualElements]
    public sealed class ClassicRaceModeStarter : IRaceModeStarter
    {
        #region Inspector Fields
        [HeaderAttribute("Race")]
        [Core.UniqueIdLinker(typeof(IRaceDescription))]
        [SerializeField]
        private UniqueId _raceUniqueId = UniqueId.Invalid;

        [SerializeField]
        private bool _isSplitscreen;

        [HeaderAttribute("Vehicle")]
        [SerializeField]
        private VehiclePreset _playerVehiclePreset;
        #endregion

        #region IRaceModeStarter Methods
        public override async void StartRaceMode()
        {
            RaceDescription raceDescription = DatabaseManager.Instance.GetCatalog<RacesCatalog>().GetDescription(_raceUniqueId);

            // Splitscreen reuses this one save object for both players, so both entries refer to
            // the same instance.
            GCU3VehicleSaveData playerVehicleSaveData = _playerVehiclePreset.GenerateVehicleSaveData();
            List<GCU3VehicleSaveData> playerVehiclesSaveData;

            if (_isSplitscreen)
            {
                playerVehiclesSaveData = new List<GCU3VehicleSaveData>(2)
                {
                    playerVehicleSaveData,
                    playerVehicleSaveData
                };
            }
            else
            {
                playerVehiclesSaveData = new List<GCU3VehicleSaveData>(1)
                {
                    playerVehicleSaveData
                };
            }

            // A plain FreePlayPostRaceHandler is neither a career nor an onboarding handler, so
            // CreateGameModeData takes the non-event path and puts the players at the back of the
            // grid.
            ClassicStarterHelper.PrepareRaceMode(new GCU3Race(raceDescription), playerVehiclesSaveData, new FreePlayPostRaceHandler(), out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo);
            // StartRaceMode is async void, so callers cannot await the mode start or observe its
            // exceptions.
            await GameModeManager.Instance.StartGameMode(gameModeInfo, raceModeData);
        }
        #endregion
    }

    /// <summary>
    /// Stores all of the util methods used to prepare a RaceMode in Freeplay (no matter the use case)
    /// </summary>
    public static class ClassicStarterHelper
    {
        #region Public Methods
        /// <summary>
        /// Fills both outputs; the caller passes them together to GameModeManager.StartGameMode.
        /// </summary>
        public static void PrepareRaceMode(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
        {
            List<string> scenesToLoad = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);
            gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.Classic, scenesToLoad);
            raceModeData = CreateGameModeData(race, vehicles, postRaceHandler);
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Assumes the race's setup is a ClassicRaceModeSetup; any other setup type makes the cast
        /// yield null, and the first member access then throws.
        /// </summary>
        private static GCU3RaceModeData CreateGameModeData(GCU3Race race, List<GCU3VehicleSaveData> playerVehicles, IPostRaceHandler postRaceHandler)
        {
            ClassicRaceModeSetup raceModeSetup = race.RaceModeSetup as ClassicRaceModeSetup;
            EventDescription eventDescription = null;

            //Placements map contains all the indexes that the player will take in the starting grid.
            //If the indexed is not present the index will be assigned to an opponent.
            bool isMultiScreen = playerVehicles.Count > 1;
            Dictionary<int, GCU3VehicleSaveData> placementsMap;
            // Only career and onboarding handlers carry an event id; every other handler leaves
            // eventDescription null.
            if (postRaceHandler is CareerPostRaceHandler careerHandler)
            {
                GCU3StoryProgressionHelper.GetEventAndParentsDescription(careerHandler.EventUniqueId, out var book, out var chapter, out eventDescription);
            }
            else if (postRaceHandler is OnBoardingPostRaceHandler onBoardingHandler)
            {
                GCU3StoryProgressionHelper.GetEventAndParentsDescription(onBoardingHandler.EventUniqueId, out var book, out var chapter, out eventDescription);
            }

            if (eventDescription == null)
            {
                // Players go to the last grid indexes. For example, with 7 opponents and one
                // player maxPlayers is 8, so the player takes index 7; in splitscreen maxPlayers
                // is 9, so the players take 7 and 8.
                int maxPlayers = raceModeSetup.OpponentCount + playerVehicles.Count;
                if (isMultiScreen)
                {
                    placementsMap = new Dictionary<int, GCU3VehicleSaveData>(2);
                    placementsMap[maxPlayers - 2] = playerVehicles[0];
                    placementsMap[maxPlayers - 1] = playerVehicles[1];
                }
                else
                {
                    placementsMap = new Dictionary<int, GCU3VehicleSaveData>(1);
                    placementsMap[maxPlayers - 1] = playerVehicles[0];
                }

            }

            else
            {
                placementsMap = new Dictionary<int, GCU3VehicleSaveData>(1);
                // PlayerPlacement is 1-based: a placement of 3 maps to index 2. This path places
                // only the first player vehicle.
                placementsMap[raceModeSetup.PlayerPlacement - 1] = playerVehicles[0];
            }

            // The player entries are created first, so racersData.Count equals the number of
            // placed players when the opponent overloads read it.
            List<IRacerData> racersData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(placementsMap);

            if (eventDescription != null)
            {
                TryAddOpponents(raceModeSetup, race, ref racersData, eventDescription);
            }
            else
            {
                TryAddOpponents(raceModeSetup, race, ref racersData);
            }
            // The opponents are appended after the players, so the array order is players then AI.
            return new GCU3RaceModeData(race, null, null, null, postRaceHandler, true, racersData.ToArray());
        }

        private static void TryAddOpponents(ClassicRaceModeSetup classicRaceModeSetup, GCU3Race race, ref List<IRacerData> racersData, EventDescription eventDescription)
        {
            // With one player the count is 0. The loop then starts at 0 and the early-out only
            // triggers when the setup has no opponents.
            int playerRacerCount = racersData.Count - 1; // Minus the player
            int opponentCount = classicRaceModeSetup.OpponentCount;
            if (opponentCount <= playerRacerCount)
            {
                return;
            }

            // Sizes the grid for every opponent plus one player, then withdraws the player's slot
            // so opponents never receive it.
            RacerPlacementSlot placementSlotArray = new RacerPlacementSlot(opponentCount + 1);
            int playerPlacement = classicRaceModeSetup.PlayerPlacement - 1;
            // A PlayerPlacement of 0 or less would give a negative index, so it is clamped to the
            // first slot.
            if (playerPlacement < 0)
            {
                playerPlacement = 0;
            }
            placementSlotArray.TryRemoveSpecificSlot(playerPlacement);

            // All AI opponents share one arcade dynamics profile.
            VehicleDynamicsProfile dynamicProfile = new VehicleDynamicsProfile(
                VehiclePhysicsDescription.DynamicsMode.Arcade,
                false,
                true,
                true,
                true,
                true);

            // Without a preset bank or a country description the method returns early and the race
            // keeps only the entries added so far.
            if (!GCU3RaceModeHelpers.TryGetIaVehiclePresetBank(classicRaceModeSetup.IaVehiclePresetBankId, out var vehiclePresetBank))
            {
                return;
            }

            var countryID = GCU3RaceModeHelpers.GetTrackCountry(race);
            Catalogs.CountryDescription country = null;
            if (!CountryCatalog.TryRetrieveDescription(in countryID, out country))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no {nameof(Catalogs.CountryDescription)} associated with this id [{countryID}] !");
                return;
            }
            // Works on a copy, so the country's own bank is not the list handed to
            // GetRandomNameInList.
            List<LocalizedString> availableNames = new List<LocalizedString>(country.RandomPersonNamesBank);

            // Presets and AI settings are indexed in parallel by opponent index i.
            List<VehiclePreset> orderedVehiclePresets = vehiclePresetBank.GetOrderedVehiclePresets(opponentCount, out List<RacerAiCreationSettings> racerAiSettings);

            for (int i = playerRacerCount; i < opponentCount; i++)
            {
                // The event can supply a specific opponent for slot i; only when it does not is a
                // generic AI built from the bank.
                if (GCU3RaceModeStarterHelper.TryCreateStoryOpponent(eventDescription, placementSlotArray, i, out OpponentRacerData storyOpponentRacerData))
                {
                    racersData.Add(storyOpponentRacerData);

                }
                else
                {
                    VehiclePreset opponentVehiclePreset = orderedVehiclePresets[i];
                    RacerAiCreationSettings racerAiSetting = racerAiSettings[i];
                    if (opponentVehiclePreset == null)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no VehiclePreset in this VehiclePresetBank [{vehiclePresetBank.UniqueId} - {vehiclePresetBank.name}] !");
                        return;
                    }

                    // Racer ids start at 1 here, since index 0 is left for the single player.
                    RacerCreationData racerCreationData = new RacerCreationData(i + 1, false, true,
                        RacerNetworkSettings.Local, true, true, racerAiSetting);
                    // Takes the slot TryGetLowerSlot returns from those still free, so opponents
                    // fill the grid around the removed player slot.
                    RacerPlacementData placementData = new RacerPlacementData(placementSlotArray.TryGetLowerSlot());
                    OpponentRacerData opponentRacerData = new OpponentRacerData(opponentVehiclePreset.GenerateVehicleSaveData(), dynamicProfile, racerCreationData, GCU3RaceModeStarterHelper.GetRandomNameInList(availableNames), placementData);
                    racersData.Add(opponentRacerData);
                }
            }
            // Releases the slot array after the loop; the early returns above exit before this
            // call.
            placementSlotArray.Delete();
        }

        /// <summary>
        /// Non-event variant. Unlike the event path, it reserves no player slot and adds every
        /// opponent from the bank.
        /// </summary>
        private static void TryAddOpponents(ClassicRaceModeSetup classicRaceModeSetup, GCU3Race race, ref List<IRacerData> racersData)
        {
            if (!GCU3RaceModeHelpers.TryGetIaVehiclePresetBank(classicRaceModeSetup.IaVehiclePresetBankId, out var vehiclePresetBank))
            {
                return;
            }

            var countryID = GCU3RaceModeHelpers.GetTrackCountry(race);
            Catalogs.CountryDescription country = null;
            if (!CountryCatalog.TryRetrieveDescription(in countryID, out country))
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no {nameof(Catalogs.CountryDescription)} associated with this id [{countryID}] !");
                return;
            }
            // Used as the id base so AI ids follow the player ids. For example, with two
            // splitscreen players and 6 opponents the ids are 2 to 7.
            int playerRacerCount = racersData.Count;
            int opponentCount = classicRaceModeSetup.OpponentCount;
            // Covers the whole grid; players are not withdrawn from this array.
            RacerPlacementSlot placementSlotArray = new RacerPlacementSlot(opponentCount + racersData.Count);

            VehicleDynamicsProfile dynamicProfile = new VehicleDynamicsProfile(
                VehiclePhysicsDescription.DynamicsMode.Arcade,
                false,
                true,
                true,
                true,
                true);

            List<LocalizedString> availableNames = new List<LocalizedString>(country.RandomPersonNamesBank);

            List<VehiclePreset> orderedVehiclePresets = vehiclePresetBank.GetOrderedVehiclePresets(opponentCount, out List<RacerAiCreationSettings> racerAiSettings);

            for (int i = 0; i < opponentCount; i++)
            {
                VehiclePreset opponentVehiclePreset = orderedVehiclePresets[i];
                if (opponentVehiclePreset == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no VehiclePreset in this VehiclePresetBank [{vehiclePresetBank.UniqueId} - {vehiclePresetBank.name}] !");
                    return;
                }

                RacerAiCreationSettings racerAiSetting = racerAiSettings[i];
                GCU3VehicleSaveData opponentVehicleSaveData = opponentVehiclePreset.GenerateVehicleSaveData();
                var localizedName = GCU3RaceModeStarterHelper.GetRandomNameInList(availableNames);
                RacerCreationData racerCreationData = new RacerCreationData(playerRacerCount + i, false, true,
                    RacerNetworkSettings.Local, true, true, racerAiSetting);
                RacerPlacementData placementData = new RacerPlacementData(placementSlotArray.TryGetLowerSlot());
                OpponentRacerData opponentRacerData = new OpponentRacerData(opponentVehicleSaveData, dynamicProfile, racerCreationData, localizedName, placementData);
                racersData.Add(opponentRacerData);
            }
            placementSlotArray.Delete();
        }
        #endregion
    }

    /// <summary>
    /// A race-mode state that shows the end-of-race menu and requests its own end when the player
    /// closes that menu. The type parameters reuse the interface and menu names as placeholders.
    /// </summary>
    public sealed class GCU3RaceEndUIState<IGameModeUIModule, Menu> : IGameModeFsmState
        where IGameModeUIModule : IGameModeUIModule<Menu>
        where Menu : Drasario.Core.UI.IMenu, CoreUI.IToggleableUI
    {
        private IGameModeUIModule _gameModeUIModule;
        private Menu _menu;

        #region Constructor
        public GCU3RaceEndUIState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            // A missing UI module is only logged here; OnEnterState and OnExitState still
            // dereference _gameModeUIModule.
            if (!gameMode.TryGetFirstModuleOfType(out _gameModeUIModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, $"The RaceMode don't have the specified end race module ! Please add this module.");
            }
        }
        #endregion

        #region IGameModeFsmState Methods
        /// <summary>
        /// Detaches both event handlers so neither the menu nor the module keeps calling into a
        /// deleted state.
        /// </summary>
        public override void Delete()
        {
            base.Delete();

            if (_menu != null)
            {
                _menu.MenuHidden -= OnMenuHidden;
                _menu = default;
            }

            if (_gameModeUIModule != null)
            {
                _gameModeUIModule.PrefabInstantiated -= RaceEndUICreated;
                _gameModeUIModule = default;
            }
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            // A race the player gave up skips the end screen entirely.
            if (GameMode is IGCU3RaceMode gcu3RaceMode && gcu3RaceMode.HasGiveUp)
            {
                RequestStateEnd();
                return;
            }

            // Reuses an existing menu instance; otherwise it subscribes and loads, and
            // RaceEndUICreated shows the menu once the prefab exists.
            if (_gameModeUIModule.TryGetPrefabInstance(out _menu))
            {
                ShowRaceEndUI();
                return;
            }

            // Subscribing before the load call ensures a load that completes immediately still
            // reaches RaceEndUICreated.
            _gameModeUIModule.PrefabInstantiated += RaceEndUICreated;

            UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> handle = default;
            _gameModeUIModule.TryLoadPrefab(out handle, true);
        }

        public override void OnExitState()
        {
            // Returns the main camera frame to the racing camera module when leaving the end
            // screen, if a camera manager exists.
            if(CameraManager.HasInstance)
            {
                CameraManager.Instance.GetMainFrame().TrySwitchToModuleOfType<Drasario.Racing.CinemachineCamera.CinemachineRacingCamera>(out _);
            }
            
            base.OnExitState();

            // Fetches the instance again instead of using _menu, so the menu is hidden even if it
            // was set by another path.
            if (_gameModeUIModule.TryGetPrefabInstance(out Menu menu))
            {
                HideRaceEndUI(menu);
            }
        }
        #endregion

        #region Private Methods
        private void RaceEndUICreated(Menu menu)
        {
            _menu = menu;
            // The menu is needed only once, so the handler detaches itself before showing it.
            _gameModeUIModule.PrefabInstantiated -= RaceEndUICreated;
            ShowRaceEndUI();
        }

        private void ShowRaceEndUI()
        {
            _menu.MenuHidden += OnMenuHidden;
            _menu.Show();
        }

        /// <summary>
        /// Hiding the menu is what ends this state; the handler unsubscribes first so a later hide
        /// does not request the end again.
        /// </summary>
        private void OnMenuHidden()
        {
            _menu.MenuHidden -= OnMenuHidden;
            RequestStateEnd();
        }

        private void HideRaceEndUI(Menu menu)
        {
            menu.Hide();
        }
        #endregion
    }
}
