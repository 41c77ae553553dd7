/*
 * Runs the end-of-race flow for an onboarding story event. Start pauses the game, builds the
 * event's rewards, scales them by drive rating and passives, shows the reward menu, grants the
 * rewards to the player save, and records story progression. OnAllRewardsShown runs once the menu
 * has shown every reward, or straight away after a give-up. It waits on a TaskCompletionSource
 * that Start completes, so it never picks a destination before rewards and progression are stored.
 * It then asks the PriorityManager to open a chapter intro, the performance shop, the title
 * screen, the next onboarding race or the free race end menu. Initialize must run before Start so
 * that both menu instances are set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.UI;
using Drasario.GCU3.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.Save;
using Drasario.Racing.Game;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Game
{
    public sealed class OnBoardingPostRaceHandler : IPostRaceHandler
    {

       /// <summary>
       /// Set by Initialize from the FreeRaceEndMenuModule, and shown only when the race does not
       /// complete a mandatory story event.
       /// </summary>
       private FreeRaceEndMenu _freeRaceEndMenu;

           /// <summary>
           /// Set by Initialize from the EndRaceRewardMenuModule. Start does nothing while this is
           /// null, so a failed Initialize leaves the handler inert.
           /// </summary>
           private Race.UI.RaceRewardMenu _raceRewardMenu;

        private IGCU3RaceMode _currentRaceMode;

        /// <summary>
        /// Backing delegate for AllEndMenuShown. It is invoked from OnAllRewardsShown and cleared
        /// in Delete.
        /// </summary>
        private Action _allEndMenuShownEvent;

        /// <summary>
        /// Created in Start just before the rewards are awaited and completed after progression is
        /// recorded. It stays null on the give-up path, so OnAllRewardsShown then proceeds without
        /// waiting.
        /// </summary>
        private TaskCompletionSource<bool> _rewardsProcessed;

        /// <summary>
        /// Identifies the story event this race belongs to. It starts as Invalid until a
        /// constructor or the setter assigns it.
        /// </summary>
        private UniqueId _eventUniqueId = UniqueId.Invalid;
        public UniqueId EventUniqueId { get => _eventUniqueId;
            set => _eventUniqueId = value; }

        public OnBoardingPostRaceHandler(in UniqueId eventUniqueId)
        {
            _eventUniqueId = eventUniqueId;
        }

        /// <summary>
        /// Copy constructor used by Clone. Only the event id is copied; the menus and race mode are
        /// fetched again by Initialize and Start.
        /// </summary>
        public OnBoardingPostRaceHandler(OnBoardingPostRaceHandler other) : base(other)
        {
            _eventUniqueId = other._eventUniqueId;
        }

        public event Action AllEndMenuShown
        {
            // Removing before adding keeps any given delegate subscribed at most once. Subscribing
            // the same handler twice still results in a single call per invoke.
            add
            {
                _allEndMenuShownEvent -= value;
                _allEndMenuShownEvent += value;
            }
            remove => _allEndMenuShownEvent -= value;
        }

        /// <summary>
        /// Drops the menu references and every AllEndMenuShown subscriber before the base cleanup
        /// runs.
        /// </summary>
        public override void Delete()
        {
            _freeRaceEndMenu = null;
            _raceRewardMenu = null;
            _allEndMenuShownEvent = null;

            base.Delete();
        }

        /// <summary>
        /// Both modules must exist in the current game mode. The fields are assigned only after
        /// both lookups succeed, so a single missing module leaves both menus null.
        /// </summary>
        public override void Initialize()
        {
            if (!BaseSceneSingleton<GameModeManager,SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out FreeRaceEndMenuModule freeRaceEndMenuModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("There is no [FreeRaceEndMenuModule] in this gamemode !");
                return;
            }

            if (!BaseSceneSingleton<GameModeManager,SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out EndRaceRewardMenuModule endRaceRewardsMenuModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There is no {typeof(EndRaceRewardMenuModule)} in this gamemode !");
                return;
            }

            _freeRaceEndMenu = freeRaceEndMenuModule.PrefabInstance;
            _raceRewardMenu = endRaceRewardsMenuModule.PrefabInstance;
        }

        /// <summary>
        /// Order matters here: pause, resolve the race mode, handle a give-up, look up the event,
        /// grant rewards, record progression, and only then release OnAllRewardsShown.
        /// </summary>
        public override async void Start()
        {
            if (_raceRewardMenu == null)
            {
                return;
            }

            // The game stays paused while the end menus are up. Stop and OnFreeRaceEndMenuHidden
            // are the places that resume it.
            PauseManager.Instance.PauseGame(false);

            _currentRaceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as IGCU3RaceMode;
            if (_currentRaceMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>("Error retrieving current race mode in PostRaceHandler");
                return;
            }

            // A give-up skips rewards and progression entirely. OnAllRewardsShown is called
            // directly while _rewardsProcessed is still null.
            if (_currentRaceMode.HasGiveUp)
            {
                OnAllRewardsShown();
                return;
            }

            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(_eventUniqueId, out EventDescription eventDescription))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not find event description for id : {_eventUniqueId}");
                return;
            }

            // This is created before the await because ManageRewards shows the menu, and
            // AllRewardsShown may fire while rewards are still being saved. That handler must find
            // this source and wait on it.
            _rewardsProcessed = new TaskCompletionSource<bool>();
            await ManageRewards(eventDescription);

            // The event counts as progressed when its progress condition passes or the player won.
            // Completion is recorded before the source is set, so OnAllRewardsShown sees the
            // updated story state when it resolves the current chapter.
            var isEventProgression = false;
            if(eventDescription.EventProgressCondition != null)
            {
                isEventProgression = eventDescription.EventProgressCondition.CanProgress();
            }

            //If player win or reach new position  progression
            if (isEventProgression || _currentRaceMode.HasWinRaceMode())
            {
                GCU3StoryProgressionHelper.CompleteEventAndUnlockNewContent(_eventUniqueId, true);
            }

            _rewardsProcessed.TrySetResult(true);
        }

        /// <summary>
        /// Computes, displays, grants and saves the race rewards. If the passives module is
        /// missing, it returns before the menu is shown or anything is granted.
        /// </summary>
        private async Task ManageRewards(EventDescription eventDescription)
        {
            IRacersManagementModule racersManagementModule;
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out racersManagementModule);
            var playerRacer = racersManagementModule.GetFirstRacer(Drasario.Racing.Actor.VehicleActor.ActorType.RacePlayer);

            // The multiplier stays 1 unless the player's vehicle has a drive rating module with
            // triggers. For example, with triggers and a DriveRatingMultiplier of 1.5, the visitor
            // below receives 1.5 instead of 1.
            var driveRatingMultiplierValue = 1d;
            if (playerRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingActorModule))
            {
                if (driveRatingActorModule.HasTriggers)
                {
                    driveRatingMultiplierValue = driveRatingActorModule.DriveRatingMultiplier;
                }
            }

            if (!_currentRaceMode.TryGetFirstModuleOfType(out PassivesGamemodeModule passivesGamemodeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, "Could not find [PassivesGamemodeModule] in the RaceMode !");
                return;
            }

            // This is queried before Start records this race's completion, so it reflects earlier
            // runs. Its negation tells GetEventSpecialRewards whether this is the first
            // completion.
            GCU3StoryProgressionHelper.TryIsEventCompleted(in _eventUniqueId, out bool isEventCompletedBefore);

            var baseRewards = eventDescription.GetEventBaseRewards(_currentRaceMode.RacePosition(), _currentRaceMode.HasWinRaceMode());

            var eventSpecialRewards = eventDescription.GetEventSpecialRewards(_currentRaceMode.HasWinRaceMode(),
                isEventCompletedBefore == false);

            var currencyTypeDataMapper = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<CurrencyTypeDataMapper>();

            var rewardMultiplierVisitorParameters =
                new RewardMultiplierVisitorParameters(driveRatingMultiplierValue, passivesGamemodeModule, currencyTypeDataMapper);
            var rewardMultiplierVisitor =
                new RewardMultiplierVisitor(rewardMultiplierVisitorParameters);

            // The visitor walks the base rewards and produces the multiplied output. The base
            // rewards are kept as they are, and both versions are handed to the menu.
            baseRewards.Accept(rewardMultiplierVisitor);
            var reward = rewardMultiplierVisitor.MultipliedRewardOutput;

            // The handler is subscribed before Show so that a completion raised during display is
            // not missed.
            _raceRewardMenu.AllRewardsShown += OnAllRewardsShown;
            _raceRewardMenu.Initialize(driveRatingMultiplierValue, baseRewards, reward, eventSpecialRewards);

            _raceRewardMenu.Show();

            // Only the multiplied reward and the special rewards are written to the save; the base
            // rewards are used for display only. Pending visitor tasks are awaited before the save
            // so the saved data includes them.
            var playerSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            var playerSaveDataRewarderVisitorParameters =
                new PlayerSaveDataRewarderVisitorParameters(playerSaveModule.PlayerSaveData, currencyTypeDataMapper);
            var playerSaveDataRewarderVisitor =
                new PlayerSaveDataRewarderVisitor(playerSaveDataRewarderVisitorParameters);
            reward.Accept(playerSaveDataRewarderVisitor);
            eventSpecialRewards.Accept(playerSaveDataRewarderVisitor);
            await playerSaveDataRewarderVisitor.ExecutePendingTasks();
            await playerSaveModule.TrySave();
        }

        /// <summary>
        /// Each menu is unsubscribed before it is hidden. If Hide raises MenuHidden or
        /// AllRewardsShown, the callbacks' resume, SetFinished or navigation then do not run on top
        /// of Stop's own ResumeGame.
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

            PauseManager.Instance.ResumeGame();

            base.Stop();
        }

        public override IPostRaceHandler Clone()
        {
            return new OnBoardingPostRaceHandler(this);
        }

        /// <summary>
        /// Always succeeds and returns the stored id, even when that id is Invalid.
        /// </summary>
        public bool TryGetEventUid(out UniqueId uniqueId)
        {
            uniqueId = _eventUniqueId;
            return true;
        }

        /// <summary>
        /// Resolves the event, then its track, topology and country radios. Any failed lookup
        /// returns null. When radio preferences exist, they supply the starting radio and song;
        /// otherwise the starting ids are Invalid and StartSongFromBeginning is false.
        /// </summary>
        public override GameModeRadioData GenerateRadioData(UniqueId eventUniqueId)
        {
            if (BaseSceneSingleton<DatabaseManager,SingletonNotAutoCreatable>.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(eventUniqueId, out EventDescription eventDescription))
            {
                if (TracksCatalog.TryRetrieveDescription(eventDescription.RaceContext.TrackUID, out TrackDescription trackDescription))
                {
                    if (TopologiesCatalog.TryRetrieveDescription(trackDescription.Topology, out TopologyDescription topologyDescription))
                    {
                        if (IConfigurationBuildableCatalog<RadioCatalog, RadioCatalogData, RadioDescription, RadioCatalogConfiguration>.TryRetrieveConfiguration(out RadioCatalogConfiguration radioCatalogConfiguration) &&
                            radioCatalogConfiguration.TryRetrieveCountryRadios(topologyDescription.CountryUniqueId, out var availableRadioIds))
                        {
                            if (eventDescription.TryGetFirstExtraInfo(out RadioPreferencesEventExtraInfo radioPreferencesEventExtraInfo))
                            {
                                var gameModeRadioData =  new GameModeRadioData(
                                    availableRadioIds,
                                    radioPreferencesEventExtraInfo.StartingRadioUniqueId,
                                    radioPreferencesEventExtraInfo.StartingSongUniqueId,
                                    radioPreferencesEventExtraInfo.StartSongFromBeginning);

                                return gameModeRadioData;
                            }

                            return new GameModeRadioData(availableRadioIds, UniqueId.Invalid, UniqueId.Invalid, false);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Engine distance is not recorded for onboarding races.
        /// </summary>
        protected override void SaveEngineDistance()
        {
            //Do nothing
        }

        /// <summary>
        /// Runs when the free race end menu closes. It unsubscribes, resumes the game and ends the
        /// handler through SetFinished.
        /// </summary>
        private void OnFreeRaceEndMenuHidden()
        {
            _freeRaceEndMenu.MenuHidden -= OnFreeRaceEndMenuHidden;

            PauseManager.Instance.ResumeGame();

            SetFinished();
        }

        /// <summary>
        /// Unsubscribing first ensures a repeated AllRewardsShown does not run the navigation
        /// twice. Listeners are notified before waiting on the reward task, so they hear about it
        /// as soon as the menus are done.
        /// </summary>
        private async void OnAllRewardsShown()
        {
            _raceRewardMenu.AllRewardsShown -= OnAllRewardsShown;

            //Notify event that all end menu have shown
            _allEndMenuShownEvent?.Invoke();

            if (_rewardsProcessed != null)
            {
                await _rewardsProcessed.Task;
            }

            // Missing priority settings are treated as fatal, since every destination below is
            // queued with them.
            if (!BaseSceneSingleton<IGameManager, SingletonNotAutoCreatable>.Instance.GameSettingsContainer.TryGetSettings(
                    out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            if (!BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<StoryCatalog>().Data.TryGetEventDescription(_eventUniqueId, out EventDescription eventDescription))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not find event description for id : {_eventUniqueId}");
                return;
            }

            var isEventProgression = false;
            if (eventDescription.EventProgressCondition != null)
            {
                isEventProgression = eventDescription.EventProgressCondition.CanProgress();
            }

            // The story path needs three things: TryIsEventOptional must succeed, the event must
            // be mandatory, and the player must have won or met the progress condition. Any other
            // case, including an optional event, goes to the free race end menu.
            if(GCU3StoryProgressionHelper.TryIsEventOptional(_eventUniqueId, out bool isEventOptional) && isEventOptional == false && (_currentRaceMode.HasWinRaceMode() || isEventProgression))
            {
                //Check for ChapterCompletion. Go To Next Chapter if the last Event was completed.
                //There is no handling  for game-over. Until then, player shouldn't be able to get  out of a Quest Event
                var checkingForNextChapter = true;
                ChapterDescription chapterDescription = null;
                EventDescription nextMandatoryEvent = null;
                // While the current chapter has no mandatory event left, the story advances to the
                // next chapter. The loop stops once a chapter has a pending mandatory event or
                // TryGoToNextChapter returns false. For example, if all of chapter A is done and
                // chapter B has an open event, the loop ends with chapterDescription set to B.
                while (checkingForNextChapter)
                {
                    GCU3StoryProgressionHelper.GetCurrentChapterAndMandatoryEvent(
                        GCU3StoryProgressionHelper.GetMainBookUniqueId(), out chapterDescription, out nextMandatoryEvent);

                    if (chapterDescription == null)
                    {
                        throw new Exception("Couldn't find current chapter in the story.");
                    }

                    if (nextMandatoryEvent == null)
                    {
                        checkingForNextChapter = await GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>()
                            .TryGoToNextChapter(GCU3StoryProgressionHelper.GetMainBookUniqueId());
                    }
                    else
                    {
                        checkingForNextChapter = false;
                    }
                }

                // Precedence is an unvalidated chapter intro first, then the chapter's main
                // performance shop country, then the title screen after a give-up, and otherwise
                // the next onboarding race.
                if (chapterDescription.ChapterIntroBehavior != null && !chapterDescription.ChapterIntroBehavior.IsValidated(in chapterDescription))
                {
                    //Show End Race Menu
                    BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                        new PriorityRequest(priorityManagerSettings.ShowEndRaceMenusPriorityParameters
                            , (token) => GoToIntroBehaviorAuthorized(token, chapterDescription.ChapterIntroBehavior)));
                }
                //Then fallback to Another situation
                else
                {
                    if (chapterDescription.ChapterPerformanceShopAvailability != null && chapterDescription.ChapterPerformanceShopAvailability.TryGetMainPerformanceShopCountryUid(out UniqueId countryUniqueId))
                    {
                        //Show End Race Menu
                        BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                            new PriorityRequest(priorityManagerSettings.ShowEndRaceMenusPriorityParameters
                                , (token) => GoBackToPerfShopWhenAuthorized(token, countryUniqueId)));
                    }
                    else if (_currentRaceMode.HasGiveUp)
                    {
                        BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                            new PriorityRequest(priorityManagerSettings.ShowEndRaceMenusPriorityParameters
                                , (token) => GoBackToTitleScreenWhenAuthorized(token)));
                    }
                    else
                    {
                        BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                            new PriorityRequest(priorityManagerSettings.ShowEndRaceMenusPriorityParameters
                                , (token) => GoToNextOnBoardingRaceWhenAuthorized(token)));
                    }
                }
            }
            else
            {
                //Show Free Race End result menu
                BaseSceneSingleton<PriorityManager, SingletonNotAutoCreatable>.Instance.RequestTaskExecution(
                    new PriorityRequest(priorityManagerSettings.ShowEndRaceMenusPriorityParameters
                        , ShowFreeRaceEndMenuWhenAuthorized));
            }
        }

        /// <summary>
        /// Hooks MenuHidden before showing the menu so that closing it resumes the game and
        /// finishes the handler.
        /// </summary>
        private Task ShowFreeRaceEndMenuWhenAuthorized(CancellationToken token)
        {
            _freeRaceEndMenu.MenuHidden += OnFreeRaceEndMenuHidden;
            _freeRaceEndMenu.InitialiseButtons(true, false, false);
            _freeRaceEndMenu.Show();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Like the other destination callbacks below, this starts a game mode synchronously and
        /// returns an already completed task to the PriorityManager.
        /// </summary>
        private Task GoToIntroBehaviorAuthorized(CancellationToken token, IChapterIntroBehavior chapterIntroBehavior)
        {
            chapterIntroBehavior.StartGameMode();
            return Task.CompletedTask;
        }

        private Task GoBackToPerfShopWhenAuthorized(CancellationToken token, UniqueId countryUniqueId)
        {
            PerformanceShopStarterHelper.StartGameMode(in countryUniqueId);
            return Task.CompletedTask;
        }

        private Task GoToNextOnBoardingRaceWhenAuthorized(CancellationToken token)
        {
            // The next onboarding race is started with this handler passed along to the helper.
            GCU3StoryOnBoardingHelper.StartNextOnBoardingRace(this);
            return Task.CompletedTask;
        }

        private Task GoBackToTitleScreenWhenAuthorized(CancellationToken token)
        {
            TitleScreenStarterHelper.StartGameMode();
            return Task.CompletedTask;
        }
    }
}
