/*
 * Drives onboarding by turning configured containers into runtime step systems and playing at most
 * one runtime step at a time. Initialize builds save data and runtime systems, then hooks game
 * mode starts. A step can start in three ways: a system's context trigger, a step-availability
 * change, or a game mode start. If an eligible forced sequence needs a different game mode
 * context, the manager force-loads that game mode and waits for GameModeStarted before retrying.
 * When step availability changes, finished containers are removed and raise ContainerValidated.
 * Dirty save data is written after a step starts or availability changes. The base
 * CanPlayStepsOrForceLoad returns false, so a subclass must enable step playing.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Game.Save;

namespace Drasario.Game.OnBoarding
{
    public abstract class IOnBoardingManager : IGenericManager<IOnBoardingManager>
    {
        public event Action<UniqueId> ContainerValidated
        {
            add
            {
                // Removing before adding collapses repeated subscriptions of the same handler into
                // one, so each handler receives each notification only once.
                _containerValidatedEvent -= value;
                _containerValidatedEvent += value;
            }
            remove => _containerValidatedEvent -= value;
        }

        public event Action<UniqueId> StepValidated
        {
            add
            {
                // Same remove-then-add pattern as ContainerValidated, so a handler subscribed
                // twice is still invoked once per validated step.
                _stepValidatedEvent -= value;
                _stepValidatedEvent += value;
            }
            remove => _stepValidatedEvent -= value;
        }

        /// <summary>
        /// Kept in the configuration's container order, and searches stop at the first match, so
        /// earlier containers take precedence for both forced loads and playable steps.
        /// </summary>
        private List<IRuntimeStepSystem> _orderedRuntimeStepSystemsList = new();
        /// <summary>
        /// True from GameModeStarted until GameModeStopped, so steps only tick while a game mode is
        /// running.
        /// </summary>
        private bool _canUpdateSteps;
        /// <summary>
        /// The single step currently playing; while it is non-null no other step can start, and
        /// OnStepSequenceFinished resets it to null.
        /// </summary>
        private RuntimeStep _currentRuntimeStep;
        private IOnBoardingSaveModule _saveModule;
        /// <summary>
        /// Non-null while a forced game mode load is in flight; it blocks new steps and loads until
        /// OnGameModeStarted unplugs it.
        /// </summary>
        private IForcedGameModeContext _loadingForcedGameModeContext;
        private Action<UniqueId> _containerValidatedEvent;
        private Action<UniqueId> _stepValidatedEvent;

        #region IGenericManager

        protected override void Start()
        {
            base.Start();

            // Game mode events are only hooked when onboarding may start, which matches the guard
            // in Initialize.
            if (CanStartOnBoarding())
            {
                RegisterGameManagerEvents();
            }
        }

        protected override void OnDestroy()
        {
            // Drops all external subscribers before teardown.
            _containerValidatedEvent = null;
            _stepValidatedEvent = null;

            UnregisterGameManagerEvents();
            // Removes the pending forced context's PreStart subscription if a forced load was
            // still in flight when the manager was destroyed.
            UnplugForcedGameModeLoadingSystems();

            if (_currentRuntimeStep != null)
            {
                _currentRuntimeStep.Delete();
                _currentRuntimeStep = null;
            }

            IDeletableHelper.DeleteList(_orderedRuntimeStepSystemsList);
            _saveModule = null;

            base.OnDestroy();
        }

        #endregion

        protected void Update()
        {
            // All three conditions are required: a running game mode, a playing step, and
            // project-level permission.
            if (_canUpdateSteps && _currentRuntimeStep != null && CanPlayStepsOrForceLoad())
            {
                _currentRuntimeStep.Update();
            }
        }

        #region GameManager events

        protected virtual void OnGameModeStarted(IGameMode gameMode)
        {
            _canUpdateSteps = true;

            // A started game mode means any forced load has completed, so the pending context is
            // released before looking for the next step to play.
            UnplugForcedGameModeLoadingSystems();
            TryForceLoadingOrPlayStepIfNoCurrentStep();
        }

        private void OnGameModeStopped(IGameMode stoppedGameMode)
        {
            _canUpdateSteps = false;
        }

        /// <summary>
        /// Overridable hook bound to GameModePreStarted; the base version adds no operations.
        /// </summary>
        protected virtual void OnGameModeLoadingStarted(ref QueuedAsyncOperations operations)
        {
        }

        #endregion

        /// <summary>
        /// Lets a runtime step system request one specific step. The request is ignored if a step
        /// is already running, the system has been removed from the list, the project disallows
        /// playing, a forced load is pending, or the system is locked.
        /// </summary>
        private void OnContextTriggerCalled(IRuntimeStepSystem runtimeStepSystem, RuntimeStep runtimeStep)
        {
            if (_currentRuntimeStep != null)
            {
                return;
            }

            if (!IsRuntimeStepSystemStillExist(runtimeStepSystem))
            {
                return;
            }

            if (!CanPlayStepsOrForceLoad())
            {
                return;
            }

            if (_loadingForcedGameModeContext != null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("Already force loading a gamemode");
                return;
            }

            if (runtimeStepSystem != null && runtimeStep != null && runtimeStepSystem.IsUnlocked())
            {
                _currentRuntimeStep = runtimeStep;
                runtimeStepSystem.PlayStep(runtimeStep);
                // Persists any save changes caused by starting the step.
                SaveDataIfNeeded();
                return;
            }
        }

        private void OnStepSequenceFinished()
        {
            _currentRuntimeStep = null;
        }

        /// <summary>
        /// Order matters here. Auto-validation may finish containers, finished systems are then
        /// removed (raising ContainerValidated), the rest are refreshed, and the data is saved
        /// before the next step is chosen. StepValidated fires only when stepValidated is true, and
        /// Invalid ids are skipped.
        /// </summary>
        private void OnStepsAvailabilityChanged(List<UniqueId> stepsUniqueIdList, bool stepValidated)
        {
            var saveData = GetSaveData();
            saveData.CheckAutoValidationConditions();
            RemoveFinishedContainers();
            RefreshRuntimeSteps();

            SaveDataIfNeeded();
            //Call the function a second time in case our step list is empty due to a "Finish on Event" or "Runtime only" container
            TryForceLoadingOrPlayStep();

            foreach (var stepUniqueId in stepsUniqueIdList)
            {
                if (stepUniqueId != UniqueId.Invalid)
                {
                    if (stepValidated)
                    {
                        _stepValidatedEvent?.Invoke(stepUniqueId);
                    }
                }
            }
        }

        public OnBoardingContainerSaveData.ContainerState? TryGetContainerState(UniqueId containerUniqueId)
        {
            var saveData = GetSaveData();
            if (saveData == null)
            {
                return null;
            }

            // Container entries are keyed by the UniqueId hash code, as elsewhere in this class.
            // The method returns null when there is no save module or no entry.
            var containerSaveData = saveData.GetContainerSaveDataById(containerUniqueId.GetHashCode());
            return containerSaveData?.State;
        }

        #region IGenericManager

        /// <summary>
        /// Runtime is built before ReplaceGameModeFunction is registered, so any game mode start it
        /// intercepts already sees the step systems.
        /// </summary>
        public virtual void Initialize()
        {
            InitializeRuntime();
            if (CanStartOnBoarding())
            {
                GameModeManager.Instance.AddReplaceGameModeFunction(ReplaceGameModeFunction);
            }
        }

        #endregion

        /// <summary>
        /// Deletes the playing step and every step system. Save data is left untouched.
        /// </summary>
        public void RemoveRuntime()
        {
            if (_currentRuntimeStep != null)
            {
                _currentRuntimeStep.Delete();
                _currentRuntimeStep = null;
            }

            if (_orderedRuntimeStepSystemsList != null)
            {
                IDeletableHelper.DeleteList(_orderedRuntimeStepSystemsList);
            }
        }

        /// <summary>
        /// Unlike the parameterless InitializeRuntime, this skips InitializeSaveData. It therefore
        /// expects save data to already hold an entry for every container, because the construction
        /// step reads each entry's State without a null check.
        /// </summary>
        public void ReinitializeRuntime()
        {
            RemoveRuntime();
            var onBoardingCatalog = DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>();
            var orderedContainerList = onBoardingCatalog.Data.Configuration.ConstructContainerOrderedList();
            InitializeRuntime(orderedContainerList);
        }

        public OnBoardingContainerSaveData GetContainerSaveDataById(int uniqueId)
        {
            if (_saveModule == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("_saveModule is Null");
                return null;
            }

            return _saveModule.SaveData.GetContainerSaveDataById(uniqueId);
        }

        public virtual bool CanStartOnBoarding()
        {
            return true;
        }

        public void SaveOnBoardingData()
        {
            if (_saveModule != null)
            {
                _ = _saveModule.TrySave();
            }
        }


        #region OnBoarding Init

        protected void InitializeRuntime()
        {
            // The catalog is read once here; its ordered container list feeds both the save data
            // and the runtime.
            var configuration = DatabaseManager.Instance.GetCatalog<OnBoardingCatalog>().Data.Configuration;

            if (configuration == null)
            {
                Logger.LogError(GetType().Name, "No Configuration");
                return;
            }

            var orderedContainerList = configuration.ConstructContainerOrderedList();

            // Must precede runtime construction, which reads the container entries that
            // AddMissingContainerSaveData creates.
            InitializeSaveData(orderedContainerList);

            InitializeRuntime(orderedContainerList);
        }

        #endregion

        /// <summary>
        /// Redirects a requested game mode start to the one a forced sequence needs. It returns
        /// false, with both outputs null, when project checks refuse, no forced sequence needs
        /// loading, or the context cannot build the game mode info and data. Before-load actions
        /// run only on success.
        /// </summary>
        private bool TryReplaceGameMode(GameModeInfo wantedGameModeInfo, IGameModeData wantedGameModeData,
            out GameModeInfo newGameModeInfo, out IGameModeData newGameModeData)
        {
            if (!CanForceLoadGameModeContext(wantedGameModeInfo.RequiredScenes, wantedGameModeInfo.GameModeType,
                    wantedGameModeData))
            {
                newGameModeInfo = null;
                newGameModeData = null;
                return false;
            }

            if (!CanPlayStepsOrForceLoad())
            {
                newGameModeInfo = null;
                newGameModeData = null;
                return false;
            }

            if (GetForcedSequenceSystemToLoad() is {} forcedSequenceSystem)
            {
                if (!forcedSequenceSystem.ForcedGameModeContext.TryCreateGameModeInfoAndGameModeData(out newGameModeInfo, out newGameModeData))
                {
                    newGameModeInfo = null;
                    newGameModeData = null;
                    return false;
                }

                forcedSequenceSystem.PerformBeforeLoadActions();
                return true;
            }

            newGameModeInfo = null;
            newGameModeData = null;
            return false;
        }

        private void RegisterGameManagerEvents()
        {
            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            GameModeManager.Instance.GameModePreStarted += OnGameModeLoadingStarted;
        }

        private void UnregisterGameManagerEvents()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
                GameModeManager.Instance.GameModePreStarted -= OnGameModeLoadingStarted;
            }
        }

        #region Loading

        //return true if we launched coroutine
        private bool ReplaceGameModeFunction(GameModeInfo gameModeInfo, IGameModeData gameModeData,
            GameModeManager.GameModeStartingDelegate startGameModeCoroutineFunction)
        {
            // On success the replaced game mode is started by this manager's coroutine with true
            // as the third argument, instead of the requested one.
            if (TryReplaceGameMode(gameModeInfo, gameModeData, out GameModeInfo newGameModeInfo, out var newGameModeData))
            {
                StartCoroutine(startGameModeCoroutineFunction(newGameModeInfo, newGameModeData, true));
                return true;
            }

            return false;
        }

        #endregion

        #region OnBoarding init

        private void InitializeSaveData(List<OnBoardingContainer> orderedContainerList)
        {
            if (_saveModule == null)
            {
                // The module is fetched lazily, and only once it is found is it cached.
                _saveModule = SaveStrategy.Instance?.GetModule<IOnBoardingSaveModule>();
            }

            if (_saveModule == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("No IOnBoardingSaveModule could be found in the current SaveStrategy !");
                return;
            }

            var saveData = _saveModule.SaveData;

            saveData.AddMissingContainerSaveData(orderedContainerList);
            // Runs after missing entries are added, so new containers are included before the
            // version update and auto-validation.
            saveData.UpdateContainerSaveDataVersionIfNeverStarted();

            saveData.CheckAutoValidationConditions();
        }

        /// <summary>
        /// Lets a finished container reopen when SetToOnGoingAgainIfNecessary decides it should.
        /// This must run before systems are built, because finished containers get no system.
        /// </summary>
        private void CheckIfFinishedContainersNeedOnGoingAgain(List<OnBoardingContainer> orderedContainerList)
        {
            var saveData = _saveModule.SaveData;

            var containerCount = orderedContainerList.Count;
            for (var i = 0; i < containerCount; i++)
            {
                var container = orderedContainerList[i];
                if (container != null)
                {
                    var containerSaveData = saveData.GetContainerSaveDataById(container.UniqueId.GetHashCode());
                    if (containerSaveData.State == OnBoardingContainerSaveData.ContainerState.Finished)
                    {
                        containerSaveData.SetToOnGoingAgainIfNecessary(container);
                    }
                }
            }
        }

        private void InitializeRuntime(List<OnBoardingContainer> orderedContainerList)
        {
            // Each system is wired to this manager's three handlers. RemoveFinishedContainers
            // later undoes this wiring for each system it removes.
            CheckIfFinishedContainersNeedOnGoingAgain(orderedContainerList);

            _orderedRuntimeStepSystemsList = ConstructOrderedRuntimeStepSystemsList(orderedContainerList);

            var runtimeStepSystemCount = _orderedRuntimeStepSystemsList.Count;
            for (var i = 0; i < runtimeStepSystemCount; i++)
            {
                IRuntimeStepSystem runtimeStepSystem = _orderedRuntimeStepSystemsList[i];
                runtimeStepSystem.StepSequenceFinished += this.OnStepSequenceFinished;
                runtimeStepSystem.StepsAvailabilityChanged += OnStepsAvailabilityChanged;
                runtimeStepSystem.ContextTriggerCalled += OnContextTriggerCalled;
            }

            RefreshRuntimeSteps();
        }

        #endregion

        #region Job

        public void RefreshRuntimeSteps()
        {
            var systemCount = _orderedRuntimeStepSystemsList.Count;
            for (var i = 0; i < systemCount; i++)
            {
                _orderedRuntimeStepSystemsList[i].RefreshRuntimeSteps();
            }
        }

        public void RemoveFinishedContainers()
        {
            // Iterates backwards so that RemoveAt does not shift unvisited entries.
            for (var i = _orderedRuntimeStepSystemsList.Count - 1; i >= 0; i--)
            {
                var runtimeStepSystem = _orderedRuntimeStepSystemsList[i];
                if (runtimeStepSystem.ContainerSaveData.State == OnBoardingContainerSaveData.ContainerState.Finished)
                {
                    // The id is captured before Delete so the event can still report it after the
                    // system is gone.
                    var containerUniqueId = (UniqueId)runtimeStepSystem.ContainerSaveData.UniqueId;
                    _orderedRuntimeStepSystemsList.RemoveAt(i);
                    runtimeStepSystem.StepSequenceFinished -= OnStepSequenceFinished;
                    runtimeStepSystem.StepsAvailabilityChanged -= OnStepsAvailabilityChanged;
                    runtimeStepSystem.ContextTriggerCalled -= OnContextTriggerCalled;
                    runtimeStepSystem.Delete();

                    _containerValidatedEvent?.Invoke(containerUniqueId);
                }
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Builds one system per non-finished, non-null container whose construction returns
        /// non-null. For example, containers [A Finished, B OnGoing, C NeverStarted] yield systems
        /// [B, C] when both construct successfully.
        /// </summary>
        private List<IRuntimeStepSystem> ConstructOrderedRuntimeStepSystemsList(List<OnBoardingContainer> orderedContainerList)
        {
            var runtimeStepSystemList = new List<IRuntimeStepSystem>();
            
            if (_saveModule == null)
            {
                _saveModule = SaveStrategy.Instance?.GetModule<IOnBoardingSaveModule>();
            }

            if (_saveModule == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("_saveModule is null");
                return runtimeStepSystemList;
            }

            var saveData = _saveModule.SaveData;

            var containerCount = orderedContainerList.Count;
            for (var i = 0; i < containerCount; i++)
            {
                var container = orderedContainerList[i];
                if (container != null)
                {
                    var containerSaveData = saveData.GetContainerSaveDataById(container.UniqueId.GetHashCode());
                    if (containerSaveData.State != OnBoardingContainerSaveData.ContainerState.Finished)
                    {
                        var newGameRequestSystem = container.ConstructRuntimeStepSystemFromData(containerSaveData);
                        if (newGameRequestSystem != null)
                            runtimeStepSystemList.Add(newGameRequestSystem);
                    }
                }
            }

            return runtimeStepSystemList;

        }

        #endregion

        #region step playing

        /// <summary>
        /// The first unlocked system with an eligible forced sequence decides the outcome. That
        /// sequence is returned only if its context is not already correct; otherwise the method
        /// returns null without checking later systems. A sequence with no context is logged, and
        /// the search continues.
        /// </summary>
        private ForcedSequenceSystem GetForcedSequenceSystemToLoad()
        {
            var systemCount = _orderedRuntimeStepSystemsList.Count;
            for (var i = 0; i < systemCount; i++)
            {
                var runtimeStepSystem = _orderedRuntimeStepSystemsList[i];
                if (runtimeStepSystem.IsUnlocked())
                {
                    if (runtimeStepSystem.GetEligibleForcedSequenceSystem() is {} forcedSequenceSystem)
                    {
                        var forcedGameModeContext = forcedSequenceSystem.ForcedGameModeContext;

                        if (forcedGameModeContext is null)
                        {
                            Logger.LogError(GetType().Name, $"An eligible {nameof(ForcedSequenceSystem)} have no {nameof(forcedGameModeContext)} !");
                        }
                        else
                        {
                            return !forcedGameModeContext.IsContextCorrect() ? forcedSequenceSystem : null;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Plays the first playable step from the first unlocked system that offers one, then saves
        /// if the data is dirty.
        /// </summary>
        private void TryRunStepNow()
        {
            var systemCount = _orderedRuntimeStepSystemsList.Count;
            for (var i = 0; i < systemCount; i++)
            {
                var runtimeStepSystem = _orderedRuntimeStepSystemsList[i];
                if (runtimeStepSystem.IsUnlocked())
                {
                    if (runtimeStepSystem.GetPlayableRuntimeStep() is {} runtimeStep)
                    {
                        _currentRuntimeStep = runtimeStep;
                        runtimeStepSystem.PlayStep(runtimeStep);

                        SaveDataIfNeeded();
                        return;
                    }
                }
            }
        }

        protected virtual void TryForceLoadingOrPlayStep()
        {
            // Logged as an error because callers are expected to check for a running step first,
            // as TryForceLoadingOrPlayStepIfNoCurrentStep does.
            if (_currentRuntimeStep != null)
            {
                Logger.LogError(GetType().Name, "TryPlayCorrectStep : a step already running. Can't play an other");
                return;
            }

            if (!CanPlayStepsOrForceLoad())
            {
                return;
            }

            var currentGameMode = GameModeManager.Instance.CurrentGameMode;

            if (currentGameMode == null)
            {
                return;
            }

            if (_loadingForcedGameModeContext != null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("Already force loading a gamemode");
                return;
            }

            var runtimeData = currentGameMode.RuntimeData;

            if (runtimeData == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("RuntimeData is Null");
                return;
            }

            // Uses the running game mode's scenes, type and data, so a project can veto forced
            // loads from the current mode.
            if (!CanForceLoadGameModeContext(runtimeData.SceneNames, runtimeData.ModeType, runtimeData.RuntimeData))
            {
                return;
            }

            //To play a step, the needed gamemode must be loaded
            if (GetForcedSequenceSystemToLoad() is {} forcedSequenceSystem &&
                forcedSequenceSystem.ForcedGameModeContext.TryCreateGameModeInfoAndGameModeData(out var newGameModeInfo, out var newGameModeData))
            {
                // Remembers the forced context and routes GameModePreStarted to it before starting
                // the game mode. The step itself is played later, when OnGameModeStarted retries.
                UnplugForcedGameModeLoadingSystems();
                _loadingForcedGameModeContext = forcedSequenceSystem.ForcedGameModeContext;
                GameModeManager.Instance.GameModePreStarted += _loadingForcedGameModeContext.OnPreStartEvent;
                GameModeManager.Instance.StartGameMode(newGameModeInfo, newGameModeData);
                return;
            }

            // Reached when no forced load is needed or the forced game mode could not be built, so
            // a step is played in the current game mode.
            TryRunStepNow();
        }

        private void SaveDataIfNeeded()
        {
            if (_saveModule != null)
            {
                var saveData = _saveModule.SaveData;
                if (saveData != null && saveData.IsDirty())
                {
                    // The flag is cleared before the save starts. TrySave is not awaited, so the
                    // flag stays cleared whatever the save result.
                    saveData.ClearDirty();
                    SaveOnBoardingData();
                }
            }
        }

        #endregion

        protected void TryForceLoadingOrPlayStepIfNoCurrentStep()
        {
            if (_currentRuntimeStep == null)
            {
                TryForceLoadingOrPlayStep();
            }
        }

        protected OnBoardingSaveData GetSaveData()
        {
            if (_saveModule == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>("_saveModule is Null");
                return null;
            }

            return _saveModule.SaveData;
        }

        private void UnplugForcedGameModeLoadingSystems()
        {
            if (GameModeManager.HasInstance && _loadingForcedGameModeContext != null)
            {
                GameModeManager.Instance.GameModePreStarted -= _loadingForcedGameModeContext.OnPreStartEvent;
            }

            _loadingForcedGameModeContext = null;
        }

        /// <summary>
        /// Compares references, so a system that was removed and deleted no longer matches even if
        /// a stale event still refers to it.
        /// </summary>
        private bool IsRuntimeStepSystemStillExist(in IRuntimeStepSystem runtimeStepSystem)
        {
            if (runtimeStepSystem == null)
            {
                return false;
            }

            var systemCount = _orderedRuntimeStepSystemsList.Count;
            for (var i = 0; i < systemCount; i++)
            {
                if (runtimeStepSystem == _orderedRuntimeStepSystemsList[i])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Default allows every context; a subclass can override it to refuse forced loads per
        /// scene list, mode type or data.
        /// </summary>
        public virtual bool CanForceLoadGameModeContext(List<string> rawSceneNameList, ProjectSpecificGameMode ModeType,
            IGameModeData gameModeData)
        {
            //Drasario Implement a way to call sequences, this can be overriden on project specific level, to validate the state of onboarding
            return true;
        }

        /// <summary>
        /// With this base value, Update, context triggers, game mode replacement and forced loading
        /// all do nothing until a subclass returns true.
        /// </summary>
        protected virtual bool CanPlayStepsOrForceLoad()
        {
            // OK should happen at project specific level
            return false;
        }
    }
}
