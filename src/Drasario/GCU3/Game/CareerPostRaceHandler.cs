/*
 * Runs the end of a career race: Initialize takes the two end-race menus from the current game
 * mode, and Start pauses the game, looks up the event in the story catalog, grants and saves the
 * rewards, marks the event complete when its condition is met or the race was won, and prepares
 * the next race selection. When the reward menu reports that all rewards are shown,
 * ScheduleNextTasks queues exactly one follow-up task on the PriorityManager: a chapter intro, the
 * credits, the performance shop, the next onboarding race, or the free race end menu. The credits
 * path stays pending until the credits menu is hidden, then queues a return to the title screen.
 * _currentRaceMode, set in Start, is shared by ManageRewards and ScheduleNextTasks, so Start must
 * run before either.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;

using Drasario.Common;

using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Credits;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.UI;

using Drasario.Racing.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race;
using Drasario.Racing.Racer;


namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Post-race handler for story events; the event id it holds drives every catalog lookup,
    /// reward and story update below.
    /// </summary>
    public sealed class CareerPostRaceHandler : IPostRaceHandler
    {

        /// <summary>
        /// Settable after construction, so the id used by Start, ScheduleNextTasks and
        /// TryGetEventUid is whatever was last assigned here.
        /// </summary>
        public Core.UniqueId EventUniqueId
        {
            get => _eventUniqueId;
            set => _eventUniqueId = value;
        }

        /// <summary>
        /// Stays Invalid until a constructor or the setter assigns an id.
        /// </summary>
        private Core.UniqueId _eventUniqueId = Core.UniqueId.Invalid;

        /// <summary>
        /// Taken from FreeRaceEndMenuModule in Initialize and cleared in Delete; shown only on the
        /// ScheduleNextTasks fallback path.
        /// </summary>
        private FreeRaceEndMenu _freeRaceEndMenu;
        /// <summary>
        /// Taken from EndRaceRewardMenuModule in Initialize; Start returns at once while this is
        /// null.
        /// </summary>
        private RaceRewardMenu _raceRewardMenu;

        /// <summary>
        /// Set from the current game mode in Start and read later by ManageRewards and
        /// ScheduleNextTasks.
        /// </summary>
        private IGCU3RaceMode _currentRaceMode;

        /// <summary>
        /// Created fresh for each credits run in GoToCreditsWhenAuthorized; its Task is what the
        /// priority manager waits on, and OnCreditsFinished completes it.
        /// </summary>
        private TaskCompletionSource<bool> _creditsCompletionSource;

        private Action _allEndMenuShownEvent;
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same handler
        /// twice still leaves a single copy and it is invoked once.
        /// </summary>
        public event Action AllEndMenuShown
        {
            add
            {
                _allEndMenuShownEvent -= value;
                _allEndMenuShownEvent += value;
            }
            remove
            {
                _allEndMenuShownEvent -= value;
            }
        }


        private Action _postGameCreditsWatchedEvent;
        /// <summary>
        /// Uses the same remove-then-add pattern as AllEndMenuShown; it is raised in
        /// OnCreditsFinished, just before the title screen task is queued.
        /// </summary>
        public event Action PostGameCreditsWatchedEvent
        {
            add
            {
                _postGameCreditsWatchedEvent -= value;
                _postGameCreditsWatchedEvent += value;
            }
            remove
            {
                _postGameCreditsWatchedEvent -= value;
            }
        }

        /// <summary>
        /// Builds a handler for one story event; the menus stay null until Initialize runs.
        /// </summary>
        public CareerPostRaceHandler(in Core.UniqueId eventUniqueId) : base()
        {
            _eventUniqueId = eventUniqueId;
        }

        /// <summary>
        /// Used by Clone; only the event id is copied, so a clone has no menus or race mode and its
        /// Start returns at once unless Initialize runs first.
        /// </summary>
        public CareerPostRaceHandler(CareerPostRaceHandler other) : base(other)
        {
            _eventUniqueId = other._eventUniqueId;
        }

        /// <summary>
        /// Detaches from the credits player, drops the menu references and the AllEndMenuShown
        /// subscribers, then lets the base class finish deletion.
        /// </summary>
        public override void Delete()
        {
            // The credits player can be null, so both unsubscriptions are guarded.
            CreditsMenuPlayer creditsMenuPlayer = CommonMenusManager.Instance.CreditsMenuPlayer;
            if (creditsMenuPlayer != null)
            {
                creditsMenuPlayer.CreditsFinished -= OnCreditsFinished;
                creditsMenuPlayer.MenuHidden -= OnCreditsFinished;
            }

            _freeRaceEndMenu = null;
            _raceRewardMenu = null;

            _allEndMenuShownEvent = null;

            base.Delete();
        }

        /// <summary>
        /// Both modules must be present: if either lookup fails it logs and returns before any
        /// assignment, leaving both menu fields null so Start does nothing.
        /// </summary>
        public override void Initialize()
        {
            if (!Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out FreeRaceEndMenuModule freeRaceEndMenuModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [FreeRaceEndMenuModule] in this gamemode !");
                return;
            }

            if (!Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out EndRaceRewardMenuModule endRaceRewardMenuModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no {typeof(EndRaceRewardMenuModule)} in this gamemode !");
                return;
            }

            _freeRaceEndMenu = freeRaceEndMenuModule.PrefabInstance;
            _raceRewardMenu = endRaceRewardMenuModule.PrefabInstance;
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; the give-up path schedules next tasks
        /// without rewards, while other races await ManageRewards before the completion check.
        /// </summary>
        public override async void Start()
        {
            if (_raceRewardMenu == null)
            {
                return;
            }

            // The pause lasts through the end menus and is lifted in Stop or when the free race
            // end menu is hidden.
            PauseManager.Instance.PauseGame(false);

            _currentRaceMode = Core.Game.GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
            if (_currentRaceMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("Error retrieving current race mode in PostRaceHandler");
            }

            // Without an event description nothing else happens: no rewards, no completion and no
            // next race selection.
            if (!DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(_eventUniqueId, out EventDescription event_))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not find event description for id : {_eventUniqueId}");
                return;
            }

            // A player who gave up gets no rewards and no event completion, but OnAllRewardsShown
            // is called directly so follow-up tasks are still scheduled.
            if (_currentRaceMode.HasGiveUp)
            {
                OnAllRewardsShown();
                InitializeNextRaceSelection(GetTrackCountryFromEvent(event_));
                return;
            }

            // Awaited so rewards are granted and saved before the event can be marked complete.
            await ManageRewards(event_);

            // With no progress condition this stays false, and only a win can complete the event.
            bool eventComplete = false;
            if (event_.EventProgressCondition != null)
            {
                eventComplete = event_.EventProgressCondition.CanProgress();
            }
            if (eventComplete || _currentRaceMode.HasWinRaceMode())
            {
                GCU3StoryProgressionHelper.CompleteEventAndUnlockNewContent(_eventUniqueId);
            }

            // Both paths set up the next race selection from the country of the event's track,
            // which is Invalid when the track or topology lookup fails.
            InitializeNextRaceSelection(GetTrackCountryFromEvent(event_));
        }

        /// <summary>
        /// Each menu's handler is removed before Hide, so if hiding raises MenuHidden or
        /// AllRewardsShown it does not reach OnFreeRaceEndMenuHidden, which would call SetFinished,
        /// or OnAllRewardsShown.
        /// </summary>
        public override void Stop()
        {
            if (_freeRaceEndMenu != null && _freeRaceEndMenu.IsShown)
            {
                _freeRaceEndMenu.MenuHidden -= OnFreeRaceEndMenuHidden;
                _freeRaceEndMenu.Hide();
            }

            if (_raceRewardMenu != null && _raceRewardMenu.IsShown)
            {
                _raceRewardMenu.AllRewardsShown -= OnAllRewardsShown;
                _raceRewardMenu.Hide();
            }

            // Resumes unconditionally, balancing the PauseGame call in Start.
            PauseManager.Instance.ResumeGame();

            base.Stop();
        }

        public override IPostRaceHandler Clone()
        {
            return new CareerPostRaceHandler(this);
        }

        /// <summary>
        /// Always returns true, even when the id is still Invalid.
        /// </summary>
        public bool TryGetEventUid(out Core.UniqueId uniqueId)
        {
            uniqueId = _eventUniqueId;
            return true;
        }

        /// <summary>
        /// Follows event, track, topology and country to find the country's radio list; if any
        /// lookup fails, null is returned.
        /// </summary>
        public override GameModeRadioData GenerateRadioData(Core.UniqueId eventUniqueId)
        {
            var storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
            if (storyCatalog.Data.TryGetEventDescription(eventUniqueId, out var description))
            {
                if (TracksCatalog.TryRetrieveDescription(description.RaceContext.TrackUID, out TrackDescription trackDescription))
                {
                    if (TopologiesCatalog.TryRetrieveDescription(trackDescription.Topology, out TopologyDescription topologyDescription))
                    {
                        if (GCU3RadioSelector.TryRetrieveCountryRadios(topologyDescription.CountryUniqueId, out var radioIds))
                        {
                            // A RadioPreferencesEventExtraInfo on the event sets the starting
                            // radio and song; without one, both ids are Invalid and the song does
                            // not start from the beginning.
                            if (description.TryGetFirstExtraInfo(out RadioPreferencesEventExtraInfo radioPrefInfo))
                            {
                                return new GameModeRadioData(radioIds, radioPrefInfo.StartingRadioUniqueId, radioPrefInfo.StartingSongUniqueId, radioPrefInfo.StartSongFromBeginning);
                            }
                            else
                            {
                                return new GameModeRadioData(radioIds, Core.UniqueId.Invalid, Core.UniqueId.Invalid, startFromBeginning: false);
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Copies each player vehicle's total driven distance into its save data, then saves once;
        /// racers whose actor, save data or data module is not of the expected type are skipped.
        /// </summary>
        protected override void SaveEngineDistance()
        {
            IGCU3RaceMode raceMode = Core.Game.GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
            if (raceMode != null)
            {
                if (raceMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagement))
                {
                    List<IRacer> playerRacers = new List<IRacer>();
                    // The list is filled through the ref parameter; with no player racers, the
                    // loop does nothing but the save still runs.
                    racersManagement.GetPlayerRacers(ref playerRacers);
                    GCU3PlayerSaveModule playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();

                    foreach (var playerRacer in playerRacers)
                    {
                        if (playerRacer.VehicleActor is VehicleActor vehicleActor)
                        {
                            if (vehicleActor.SaveData is GCU3VehicleSaveData vehicleSaveData)
                            {
                                if (vehicleActor.TryGetFirstModule(out GCU3VehicleActorDataModule vehicleActorData))
                                {
                                    vehicleSaveData.EngineDistance = vehicleActorData.TotalDistance;
                                }
                            }
                        }
                    }

                    // Single save after all vehicles are updated, reached whenever a racers
                    // management module exists.
                    playerSaveModule.TrySave();
                }
            }
        }

        /// <summary>
        /// Resets the game mode's race selection for the given country and passes this handler as
        /// the post-race handler; the race settings menu is off and the last selected vehicle is
        /// not saved.
        /// </summary>
        private void InitializeNextRaceSelection(Core.UniqueId countryId)
        {
            if (!Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out ConfigurableRaceSelectionDataModule raceSelectionData))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"No {nameof(ConfigurableRaceSelectionDataModule)}");
                return;
            }

            raceSelectionData.Initialize(new CareerRaceSelectionDataBuilder(in countryId, string.Empty, string.Empty), new CareerVehicleSelectionDataBuilder(), postRaceHandler: this, useRaceSettingsMenu: false, saveLastSelectedVehicle: false);
        }

        /// <summary>
        /// Computes rewards, shows them in the reward menu and writes them to the player save; any
        /// failed lookup logs and returns before the menu is shown.
        /// </summary>
        private async Task ManageRewards(EventDescription eventDescription)
        {
            Core.UniqueId countryId = GetTrackCountryFromEvent(eventDescription);
            // With an invalid country no menu is shown, so AllRewardsShown never fires and
            // OnAllRewardsShown is not called from here.
            if (countryId == Core.UniqueId.Invalid)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(IPostRaceHandler), $"Country ID invalid, cannot assign rewards");
                return;
            }

            if (!Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out IRacersManagementModule racerManagement))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(IPostRaceHandler), $"Can't find a racers managing module, cannot assign rewards");
                return;
            }

            // Rewards follow the first racer of type RacePlayer.
            IRacer player = racerManagement.GetFirstRacer(ActorType.RacePlayer);
            // The multiplier stays 1.0 unless the player's vehicle has a drive rating module with
            // triggers; for example, a module reporting 1.25 with triggers gives 1.25, and 1.0
            // without triggers.
            double drMultiplier = 1.0;
            if (player.VehicleActor.TryGetFirstModule<DriveRatingActorModule>(out var driveRating))
            {
                if(driveRating.HasTriggers)
                {
                    drMultiplier = driveRating.DriveRatingMultiplier;
                }
            }

            if (!_currentRaceMode.TryGetFirstModuleOfType<PassivesGamemodeModule>(out var passivesModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, "Could not find [PassivesGamemodeModule] in the RaceMode !");
                return;
            }

            // Read before Start completes the event, so on a first win
            // isFirstTimeReachingObjective is true for the special rewards.
            GCU3StoryProgressionHelper.TryIsEventCompleted(in _eventUniqueId, out var isAlreadyCompleted);

            // Base rewards depend on finishing position and win; special rewards depend on win and
            // whether the objective is reached for the first time.
            ListReward lootingRewards = eventDescription.GetEventBaseRewards(_currentRaceMode.RacePosition(), _currentRaceMode.HasWinRaceMode());
            ListReward specialRewards = eventDescription.GetEventSpecialRewards(_currentRaceMode.HasWinRaceMode(), isFirstTimeReachingObjective: !isAlreadyCompleted);

            var currencyMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();

            // Only the looting rewards pass through the multiplier visitor, which combines the
            // drive rating multiplier, passives and the currency mapper; special rewards keep
            // their base values.
            RewardMultiplierVisitorParameters visitorParameters = new RewardMultiplierVisitorParameters(drMultiplier, passivesModule, currencyMapper);
            RewardMultiplierVisitor visitor = new RewardMultiplierVisitor(visitorParameters);
            lootingRewards.Accept(visitor);

            IReward multipliedLootingRewards = visitor.MultipliedRewardOutput;

            // Subscribed before Show so the menu's completion reaches OnAllRewardsShown, which
            // unsubscribes itself.
            _raceRewardMenu.AllRewardsShown += OnAllRewardsShown;
            // The menu receives both the raw and the multiplied looting rewards, so it can display
            // both alongside the multiplier.
            _raceRewardMenu.Initialize(drMultiplier, lootingRewards, multipliedLootingRewards, specialRewards);
            _raceRewardMenu.Show();

            GCU3PlayerSaveModule playerSave = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            PlayerSaveDataRewarderVisitorParameters playerSaveDataRewarderVisitorParameters = new PlayerSaveDataRewarderVisitorParameters(playerSave.PlayerSaveData, currencyMapper);
            PlayerSaveDataRewarderVisitor playerSaveDataRewarderVisitor = new PlayerSaveDataRewarderVisitor(playerSaveDataRewarderVisitorParameters);
            // The multiplied looting rewards and the special rewards are what reach the save data;
            // the unmultiplied lootingRewards are only displayed.
            multipliedLootingRewards.Accept(playerSaveDataRewarderVisitor);
            specialRewards.Accept(playerSaveDataRewarderVisitor);
            // Pending tasks from the rewarder are awaited before the save so it includes them;
            // ConfigureAwait(true) resumes on the captured context.
            await playerSaveDataRewarderVisitor.ExecutePendingTasks().ConfigureAwait(true);

            await playerSave.TrySave().ConfigureAwait(true);
        }

        /// <summary>
        /// Event to track to topology to country; returns Invalid if the track or topology is not
        /// found.
        /// </summary>
        private Core.UniqueId GetTrackCountryFromEvent(EventDescription eventDescription)
        {
            if (TracksCatalog.TryRetrieveDescription(eventDescription.RaceContext.TrackUID, out TrackDescription trackDescription))
            {
                if (TopologiesCatalog.TryRetrieveDescription(trackDescription.Topology, out TopologyDescription topologyDescription))
                {
                    return topologyDescription.CountryUniqueId;
                }
            }

            return Core.UniqueId.Invalid;
        }

        /// <summary>
        /// Chooses and queues a single follow-up task; the story branches apply only when the
        /// optional-event lookup succeeds, its out value is false, and the race was won or the
        /// progress condition is met, and every other case shows the free race end menu.
        /// </summary>
        private void ScheduleNextTasks()
        {
            var storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
            if (!storyCatalog.Data.TryGetEventDescription(_eventUniqueId, out EventDescription currentPlayingEvent))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not find event description for id : {_eventUniqueId}");
                return;
            }

            bool eventCompleted = false;
            if (currentPlayingEvent.EventProgressCondition != null)
            {
                eventCompleted = currentPlayingEvent.EventProgressCondition.CanProgress();
            }

            // Throws rather than returning, so the exception propagates to OnAllRewardsShown.
            if (!Core.Game.IGameManager.Instance.GameSettingsContainer.TryGetSettings<GCU3PriorityManagerSettings>(out var priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            bool isMainEvent = true;                                                //Is this event mandatory?
            // isMainEvent starts true, so if TryIsEventOptional fails without setting it to false,
            // the free race end menu path is taken.
            if (GCU3StoryProgressionHelper.TryIsEventOptional(currentPlayingEvent.UniqueId, out isMainEvent) && !isMainEvent && (_currentRaceMode.HasWinRaceMode() | eventCompleted))
            {
                Core.UniqueId mainBookUid = GCU3StoryProgressionHelper.GetMainBookUniqueId();
                // currentMandatoryEvent being null is what lets the credits branch fire on the
                // last chapter.
                GCU3StoryProgressionHelper.GetCurrentChapterAndMandatoryEvent(mainBookUid, out ChapterDescription currentChapter, out EventDescription currentMandatoryEvent);
                if (currentChapter == null)
                {
                    throw new Exception("Couldn't find current chapter in the story.");
                }

                //Where are we in the story ?
                //1 - If first time starting and there exist a RegionIntroBehavior on current chapter, launch it
                if (currentChapter.ChapterIntroBehavior != null && !currentChapter.ChapterIntroBehavior.IsValidated(in currentChapter))
                {
                    // The chapter intro runs only while its behaviour reports not validated for
                    // the current chapter, and it uses the end-race menu priority.
                    PriorityParameters priorityParameters = priorityManagerSettings.ShowEndRaceMenusPriorityParameters;
                    PriorityManager.PrioritizedTaskDelegate delegatedTaskToBePrioritized = token => GoToIntroBehaviorAuthorized(token, currentChapter.ChapterIntroBehavior);
                    PriorityManager.Instance.RequestTaskExecution(
                        new PriorityRequest(in priorityParameters, in delegatedTaskToBePrioritized)
                    );
                }
                //2 - If it's the last chapter and the last mandatory event and there is no current mandatory event, launch credits
                else if (currentMandatoryEvent == null && GCU3StoryProgressionHelper.TryIsChapterUidLastChapter(in mainBookUid, currentChapter.UniqueId, out bool lastChapter) && lastChapter)
                {
                    //Time to start the credits tasks ...
                    LaunchCreditSequences(priorityManagerSettings);
                }
                //3 - We are after the intro of a chapter, therefore, trigger a reload of the perfshop in the proper way
                else if (GCU3StoryProgressionHelper.TryGetPerformanceShopCountryIdFromRaceGameMode(out Core.UniqueId countryUniqueId))
                {
                    // Reached when neither intro nor credits apply and a performance shop country
                    // can be derived from the race game mode.
                    PriorityParameters priorityParameters = priorityManagerSettings.GoBackToPerfShopPriorityParameters;
                    PriorityManager.PrioritizedTaskDelegate delegatedTaskToBePrioritized = token => GoBackToPerfShopWhenAuthorized(token, countryUniqueId);
                    PriorityManager.Instance.RequestTaskExecution(
                        new PriorityRequest(in priorityParameters, in delegatedTaskToBePrioritized)
                    );
                }
                //Else -> launch the next onboarding race
                else
                {
                    // The onboarding race reuses the performance shop priority parameters.
                    PriorityParameters priorityParameters = priorityManagerSettings.GoBackToPerfShopPriorityParameters;
                    PriorityManager.PrioritizedTaskDelegate delegatedTaskToBePrioritized = token => GoToNextOnBoardingRaceWhenAuthorized(token);
                    PriorityManager.Instance.RequestTaskExecution(
                        new PriorityRequest(in priorityParameters, in delegatedTaskToBePrioritized)
                    );
                }
            }
            else
            {
                // Default path: show the free race end menu; hiding it resumes the game and
                // finishes this handler.
                PriorityParameters priorityParameters = priorityManagerSettings.ShowEndRaceMenusPriorityParameters;
                PriorityManager.PrioritizedTaskDelegate delegatedTaskToBePrioritized = token => ShowFreeRaceEndMenuWhenAuthorized(token);
                PriorityManager.Instance.RequestTaskExecution(
                    new PriorityRequest(in priorityParameters, in delegatedTaskToBePrioritized)
                );
            }
        }

        /// <summary>
        /// Moves the main book to its next chapter and waits for it before queuing the credits
        /// task; declared async void, so ScheduleNextTasks returns before this completes.
        /// </summary>
        private async void LaunchCreditSequences(GCU3PriorityManagerSettings priorityManagerSettings)
        {
            await GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>().TryGoToNextChapter(GCU3StoryProgressionHelper.GetMainBookUniqueId());

            PriorityManager.Instance.RequestTaskExecution(
                new PriorityRequest(priorityManagerSettings.CreditsPriorityParameters, GoToCreditsWhenAuthorized)
            );
        }

        #region Tasks to be prioritized

        /// <summary>
        /// Subscribes before Show so closing the menu reaches OnFreeRaceEndMenuHidden; returns a
        /// completed task so the priority manager is not held, and the token is ignored.
        /// </summary>
        private Task ShowFreeRaceEndMenuWhenAuthorized(CancellationToken token)
        {
            _freeRaceEndMenu.MenuHidden += OnFreeRaceEndMenuHidden;
            _freeRaceEndMenu.InitialiseButtons(true, true);
            _freeRaceEndMenu.Show();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the chapter intro's game mode and completes immediately.
        /// </summary>
        private Task GoToIntroBehaviorAuthorized(CancellationToken token, IChapterIntroBehavior chapterIntroBehavior)
        {
            chapterIntroBehavior.StartGameMode();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Starts the performance shop game mode for the given country and completes immediately.
        /// </summary>
        private Task GoBackToPerfShopWhenAuthorized(CancellationToken token, Core.UniqueId countryUniqueId)
        {
            PerformanceShopStarterHelper.StartGameMode(in countryUniqueId);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Passes this handler to the onboarding helper and completes immediately.
        /// </summary>
        private Task GoToNextOnBoardingRaceWhenAuthorized(CancellationToken token)
        {
            GCU3StoryOnBoardingHelper.StartNextOnBoardingRace(this);

            return Task.CompletedTask;
        }

        /// <summary>
        /// Registers a fade, then returns the completion source's task so this prioritized task
        /// stays pending until OnCreditsFinished completes it; only MenuHidden is subscribed here.
        /// </summary>
        private Task GoToCreditsWhenAuthorized(CancellationToken token)
        {
            GCU3FadeManager.Instance.RegisterFaderRequest(this, 0.5f);

            CreditsMenuPlayer creditsMenuPlayer = CommonMenusManager.Instance.CreditsMenuPlayer;

            _creditsCompletionSource = new TaskCompletionSource<bool>();
            creditsMenuPlayer.MenuHidden += OnCreditsFinished;
            creditsMenuPlayer.PlayCredits();

            return _creditsCompletionSource.Task;
        }

        /// <summary>
        /// Releases the fade registered for the credits, with the same 0.5f value, after starting
        /// the title screen.
        /// </summary>
        private Task GoBackToTitleScreenWhenAuthorized(CancellationToken token)
        {
            TitleScreenStarterHelper.StartGameMode();

            GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.5f);

            return Task.CompletedTask;
        }

        #endregion

        #region Events handlers

        /// <summary>
        /// Removes itself so it runs once per showing, then resumes the game and marks this handler
        /// finished.
        /// </summary>
        private void OnFreeRaceEndMenuHidden()
        {
            _freeRaceEndMenu.MenuHidden -= OnFreeRaceEndMenuHidden;

            PauseManager.Instance.ResumeGame();
            SetFinished();
        }

        /// <summary>
        /// Removes itself so a later AllRewardsShown does not schedule tasks a second time;
        /// AllEndMenuShown subscribers run synchronously before the follow-up task is queued.
        /// </summary>
        private void OnAllRewardsShown()
        {
            _raceRewardMenu.AllRewardsShown -= OnAllRewardsShown;

            //If an event are subscribed to AllEndMenuShown let them do their test before executing next tasks otherwise directly schedule next tasks.
            _allEndMenuShownEvent?.Invoke();

            ScheduleNextTasks();
        }

        /// <summary>
        /// Completes the pending credits task first; TrySetResult does nothing on a task that is
        /// already completed, so a second call does not throw there.
        /// </summary>
        private void OnCreditsFinished()
        {
            _creditsCompletionSource.TrySetResult(true);

            CreditsMenuPlayer creditsMenuPlayer = CommonMenusManager.Instance.CreditsMenuPlayer;
            if (creditsMenuPlayer != null)
            {
                creditsMenuPlayer.CreditsFinished -= OnCreditsFinished;
                creditsMenuPlayer.MenuHidden -= OnCreditsFinished;
            }

            // As in ScheduleNextTasks, missing priority settings throw, here after the credits
            // task has already been completed.
            if (!Core.Game.IGameManager.Instance.GameSettingsContainer.TryGetSettings<GCU3PriorityManagerSettings>(out var priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            //If an event are subscribed to PostGameCreditsWatchedEvent let them do their test before executing next tasks otherwise directly schedule next tasks.
            _postGameCreditsWatchedEvent?.Invoke();

            // The title screen task is queued after PostGameCreditsWatchedEvent subscribers have
            // run.
            PriorityManager.Instance.RequestTaskExecution(
                new PriorityRequest(priorityManagerSettings.GoBackToTitleScreenPriorityParameters, GoBackToTitleScreenWhenAuthorized)
            );
        }

        #endregion
    }
}
