/*
 * Starts the player's current onboarding race from the main story book and provides checks around
 * it. StartNextOnBoardingRace fires the onboarding manager's pre-race event, makes sure a current
 * event exists (advancing the saved chapter once if needed), then builds race data through
 * TryCreateGameModeInfoAndGameModeData. The actual launch is deferred: a request is queued with
 * the priority manager and StartGameModeWhenAuthorized starts the game mode when that request
 * runs. IsCorrectStoryEventForGameMode lets callers match a running game mode's post-race handler
 * to a story event uid.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.OnBoarding;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story
{
    /// =================================================
    /// Class that holds all methods around onBoarding race management.
    /// =================================================
    public static class GCU3StoryOnBoardingHelper
    {
        /// <summary>
        /// Start the next onBoarding race, the one from the current onBoarding progression.
        /// </summary>
        public static async void StartNextOnBoardingRace(IPostRaceHandler postRaceHandler = null)
        {
            // The `as` cast yields null when no manager instance exists or it is not a
            // GCU3OnBoardingManager; the pre-race event is then skipped and the race still
            // proceeds.
            GCU3OnBoardingManager gcu3OnBoardingManager = BaseSceneSingleton<IOnBoardingManager, SingletonNotAutoCreatable>.TryGetInstance
                as GCU3OnBoardingManager;
            if (gcu3OnBoardingManager != null)
            {
                gcu3OnBoardingManager.TriggerBeforeOnBoardingRaceStartEvent();
            }

            // A null event means the current chapter of the main book has no current event, for
            // example when its events are all done.
            GCU3StoryProgressionHelper.GetCurrentEvents(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out EventDescription eventDescription,
                out _);
            if (eventDescription == null)
            {
                // The chapter is advanced and the lookup repeated; a second null means the book
                // has nothing left to start, so the method throws.
                await TrueSingleton<Save.GCU3SaveStrategy>.Instance.GetModule<GCU3StoryProgressionSaveModule>()
                    .TryGoToNextChapter(GCU3StoryProgressionHelper.GetMainBookUniqueId());

                GCU3StoryProgressionHelper.GetCurrentEvents(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out eventDescription, out _);

                if (eventDescription == null)
                {
                    throw new Exception("Couldn't find eventDescription in StartNextOnBoardingRace.");
                }
            }

            // This call reads the current event again on its own, so it relies on the chapter
            // advance above having already been awaited. When it returns false, nothing is queued
            // and no race starts.
            if (GCU3StoryOnBoardingHelper.TryCreateGameModeInfoAndGameModeData(in postRaceHandler, out var gameModeInfo, out var raceModeData))
            {   // The data and gameModeInfo are properly set, we can wait for the FTUE end trigger to continue to the gameMode
                if (!BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
                {
                    throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
                }
                // The lambda ignores the token and captures the prepared data, so the race starts
                // only when the priority manager runs this request.
                BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                    new PriorityRequest(priorityManagerSettings.LoadRacePriorityParameters,
                        token => StartGameModeWhenAuthorized(raceModeData, gameModeInfo)));
            }
        }

        /// =================================================
        /// Try To Create The GameModeInfo and GameModeData based on the current onBoarding event.
        /// </summary>
        public static bool TryCreateGameModeInfoAndGameModeData(in IPostRaceHandler postRaceHandler, out Core.Game.GameModeInfo gameModeInfo, out Racing.GCU3RaceModeData raceModeData)
        {
            GCU3StoryProgressionHelper.GetCurrentEvents(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out EventDescription eventDescription, out _);
            if (eventDescription == null)
            {
                gameModeInfo = null;
                raceModeData = null;
                return false;
            }

            var gcu3Race = new GCU3Race(eventDescription.RaceContext);

            var chosenVehicleList = new System.Collections.Generic.List<GCU3VehicleSaveData>();

            // The list starts empty, so an event with no vehicle override ends in the exception
            // below.
            if (eventDescription.RaceContext.VehicleSelectionOverride != null)
            {
                chosenVehicleList = eventDescription.RaceContext.VehicleSelectionOverride.AvailableVehicles();
            }

            if (chosenVehicleList.Count == 0)
            {
                throw new Exception("Coudn't find any car in the IVehicleSelectionOverride in StartNextOnBoardingRace.");
            }

            // GetPostRaceHandler writes the event uid onto an onboarding handler passed in by the
            // caller, or creates a new one; the cloned result is what the race mode and radio data
            // use.
            var postRaceHandlerForGameMode = GetPostRaceHandler(postRaceHandler, eventDescription.UniqueId).Clone();

            // Only the first available vehicle is passed to the race mode, even when the override
            // offers several.
            if (!Race.GCU3RaceModeHelpers.TryPrepareRaceMode(in gcu3Race, chosenVehicleList.GetRange(0, 1),
                in postRaceHandlerForGameMode, out raceModeData, out gameModeInfo))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Can't prepare the racemode, incorrect datas");
                return false;
            }

            // Radio data comes from the same handler instance given to the race mode, keyed by the
            // current event.
            raceModeData.RadioData = postRaceHandlerForGameMode.GenerateRadioData(eventDescription.UniqueId);

            return true;
        }

        /// =================================================
        /// Return true if the input game mode is a GCU3RaceMode with data of type GCU3 and using the correct
        /// story event uid.
        /// </summary>
        public static bool IsCorrectStoryEventForGameMode(in IGameMode gameMode, in UniqueId eventUniqueId)
        {
            if (gameMode is not IGCU3RaceMode gcu3RaceMode)
            {
                return false;
            }

            if (gcu3RaceMode.RaceModeData is not GCU3RaceModeData raceModeData)
            {
                return false;
            }

            if (raceModeData.PostRaceHandler == null)
            {
                return false;
            }

            // If the handler is neither a career nor an onboarding handler, this stays Invalid.
            // The method then returns true only when eventUniqueId is also Invalid.
            UniqueId gameModeEventUid = UniqueId.Invalid;
            // A handler of the right type that cannot supply its uid makes the whole check fail
            // instead of falling through to the comparison.
            if(raceModeData.PostRaceHandler is CareerPostRaceHandler careerPostRaceHandler && !careerPostRaceHandler.TryGetEventUid(out gameModeEventUid))
            {
                return false;
            }

            if (raceModeData.PostRaceHandler is OnBoardingPostRaceHandler onBoardingPostRaceHandler && !onBoardingPostRaceHandler.TryGetEventUid(out gameModeEventUid))
            {
                return false;
            }

            return gameModeEventUid == eventUniqueId;
        }

        /// =================================================
        /// Start the prepared game mode once the priority manager authorizes it.
        /// </summary>
        private static async Task StartGameModeWhenAuthorized(GCU3RaceModeData raceModeData, GameModeInfo gameModeInfo)
        {
            GCU3GameModeManager.Instance.StartGameMode(gameModeInfo, raceModeData);
            // StartGameMode runs synchronously; awaiting a completed task only fits the
            // Task-returning signature that the priority request expects.
            await Task.CompletedTask;
        }

        /// =================================================
        /// Return a postRaceHandlerToBeUsed in the onBoarding game mode.
        /// </summary>
        private static IPostRaceHandler GetPostRaceHandler(IPostRaceHandler postRaceHandler, UniqueId eventUid)
        {
            // Handlers of any other type are ignored and replaced by a new onboarding handler, so
            // the event flow always uses onboarding post-race handling.
            if(postRaceHandler != null && postRaceHandler is OnBoardingPostRaceHandler onBoardingPostRaceHandler)
            {
                // The caller's handler object itself is changed, so the caller also sees the new
                // event uid.
                onBoardingPostRaceHandler.EventUniqueId = eventUid;
                return onBoardingPostRaceHandler;
            }
            return new OnBoardingPostRaceHandler(in eventUid);
        }
    }
}
