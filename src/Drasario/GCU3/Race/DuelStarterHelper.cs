/*
 * Builds the scene list and race mode data for a Duel game mode. PrepareRaceMode pairs the Duel
 * game mode with the scenes computed for the race, then CreateGameModeData turns the first one or
 * two player vehicles into racer data. When the post-race handler is a career one, it also looks
 * up that career event's description. TryAddOpponents then adds a single story or AI opponent, but
 * only when one player is racing, so a two-player duel gets no generated opponent.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Game.Actor;
using Drasario.Racing.Ai.DOTS;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Profile;
using Drasario.Racing.Vehicle.Save;
using Drasario.Store;
using UnityEngine;

namespace Drasario.GCU3.Race
{
    /// <summary>
    /// This class is the preferred way to start a Duel race mode.
    /// It will determine which scenes need to be loaded and the correct game mode to start.
    /// </summary>
    public static class DuelStarterHelper
    {
        /// <summary>
        /// Preparing a new Duel race mode.
        /// </summary>
        public static void PrepareRaceMode(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
        {
            // Scene selection depends only on the race; the vehicle list plays no part in it.
            List<string> sceneNames = GCU3RaceModeStarterHelper.ComputeRequiredScenes(race);
            gameModeInfo = new GameModeInfo(GCU3SpecificGameModes.Duel, sceneNames, null, null);

            // Both out values are set before returning, and neither one is built from the other.
            raceModeData = CreateGameModeData(race, vehicles, postRaceHandler);
        }

        private static GCU3RaceModeData CreateGameModeData(GCU3Race race, List<GCU3VehicleSaveData> vehicles, IPostRaceHandler postRaceHandler)
        {
            // Cast with as; the setup is only read inside TryAddOpponents, to find the AI preset
            // bank.
            var duelRaceModeSetup = race.RaceModeSetup as DuelRaceModeSetup;

            Dictionary<int, GCU3VehicleSaveData> vehiclesSaveData = null;
            // vehicles must hold at least one entry, and entries past the second are ignored: a
            // list of three gives keys 0 and 1 only, and a list of one gives key 0.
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

            // The player racers come first in racersData, so any opponent is appended after them.
            var racersData = GCU3RaceModeStarterHelper.GeneratePlayerRacerData(vehiclesSaveData);

            // Stays null unless the handler is a CareerPostRaceHandler; in that case the
            // description of that career event is fetched by its unique id and the lookup's two
            // other outputs are discarded.
            EventDescription eventDescription = null;
            if (postRaceHandler is CareerPostRaceHandler careerPostRaceHandler)
                GCU3StoryProgressionHelper.GetEventAndParentsDescription(careerPostRaceHandler.EventUniqueId, out _, out _, out eventDescription);

            // Passed by ref, but the method only appends to the same list.
            TryAddOpponents(duelRaceModeSetup, race, ref racersData, eventDescription);

            return new GCU3RaceModeData(race, null, null, null, postRaceHandler, true, racersData.ToArray());
        }

        private static void TryAddOpponents(DuelRaceModeSetup duelRaceModeSetup, GCU3Race race, ref List<IRacerData> racersData, EventDescription eventDescription = null)
        {
            // Worked case: one player gives opponentCount 0, so racerIndex 1 > 0 and an opponent
            // is added; two players give opponentCount 1, the check fails and nothing is added.
            int opponentCount = racersData.Count - 1;
            int racerIndex = 1;
            CountryDescription countryDescription = default;
            if (racerIndex > opponentCount)
            {
                // Remove another slot...
                RacerPlacementSlot placementSlot = new RacerPlacementSlot(racerIndex + 1);
                // Built with racerIndex + 1, which is 2; slot 0 is removed before the opponent's
                // slot is requested through TryGetLowerSlot.
                placementSlot.TryRemoveSpecificSlot(0);
                
                // Dynamics profile for a generated AI opponent; the story opponent path does not
                // use it.
                VehicleDynamicsProfile profile = new VehicleDynamicsProfile(VehiclePhysicsDescription.DynamicsMode.Full, false, true, true, true, true);

                // If the bank set on the duel setup cannot be found, the method returns with no
                // error logged and no opponent added.
                if (!GCU3RaceModeHelpers.TryGetIaVehiclePresetBank(duelRaceModeSetup.IaVehiclePresetBankId, out VehiclePresetBank iaVehiclePresetBank))
                    return;

                UniqueId trackCountry = GCU3RaceModeHelpers.GetTrackCountry(race);

                // A generated opponent's name comes from the track's country, so a missing country
                // entry logs an error and adds no opponent.
                if (!IBuildableCatalog<CountryCatalog, CountryCatalogData, CountryDescription>.TryRetrieveDescription(in trackCountry, out countryDescription))
                {
                    IDrasarioLogger.LogError<GCU3Tags.Passives>($"There is no CountryDescription associated with this id [{trackCountry}] !");
                    return;
                }

                // Copied into a new list, so the name pick below works on this copy rather than on
                // the description's own collection.
                List<LocalizedString> namesBank = new List<LocalizedString>(countryDescription.RandomPersonNamesBank);

                // Add opponent racer data
                if (GCU3RaceModeStarterHelper.TryCreateStoryOpponent(eventDescription, placementSlot, 0, out OpponentRacerData storyOpponentRacerData))
                {
                    // A story opponent from the career event takes precedence; the preset bank,
                    // profile and name bank then go unused.
                    racersData.Add(storyOpponentRacerData);
                }
                else
                {
                    // Fallback when no story opponent was created; the random preset also yields
                    // the AI creation settings passed to RacerCreationData.
                    VehiclePreset vehiclePreset = iaVehiclePresetBank.GetRandomVehiclePreset(out var aiCreationSettings);
                    if (vehiclePreset == null)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no VehiclePreset in this VehiclePresetBank [{iaVehiclePresetBank.UniqueId} - {iaVehiclePresetBank.name}] !");
                        return;
                    }

                    RacerCreationData creationData = new RacerCreationData(1, false, true, RacerNetworkSettings.AllClients, true, true, aiCreationSettings);

                    // The opponent's racer id is taken from what remains after slot 0 was removed
                    // above.
                    int racerId = placementSlot.TryGetLowerSlot();
                    RacerPlacementData placementData = new RacerPlacementData(racerId);

                    OpponentRacerData racerData = new OpponentRacerData(vehiclePreset.GenerateVehicleSaveData(), profile, creationData, GCU3RaceModeStarterHelper.GetRandomNameInList(namesBank), placementData);
                    racersData.Add(racerData);
                }

                // Releases the placement slot object once the opponent has been added.
                placementSlot.Delete();
            }
        }
    }
}
