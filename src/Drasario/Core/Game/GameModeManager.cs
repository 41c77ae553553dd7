/*
 * Switches the running game mode by loading and unloading Unity scenes in coroutines, and offers
 * an awaitable Task wrapper for callers. StartGameMode first asks the registered replacement
 * functions. If none takes the request, StartGameModeCoroutine retains the new mode's scenes in
 * reference counts, stops and releases the old mode, and loads any mandatory scene not yet loaded.
 * It then finds the new IGameMode and its settings in the loaded scenes, runs the pre-start
 * operations and starts the mode. A scene stays loaded while any mode counts it as mandatory, is
 * deactivated when it is only optional, and is unloaded otherwise; optional BeforeLoad,
 * BeforeStart and PostStart hooks and the events mark each stage.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Game
{
    /// <summary>
    /// Holds the serialized rules set plus the current, previous and loading mode state that the
    /// coroutines below share. The loading flag and the starting queue hold mode changes to one at
    /// a time.
    /// </summary>
    public class GameModeManager : IGenericManager<GameModeManager>
    {
        /// <summary>
        /// Like Action&lt;T&gt; but passes its argument by ref, so a GameModePreStarted handler can
        /// change the QueuedAsyncOperations that the manager then executes.
        /// </summary>
        public delegate void ActionRef<T>(ref T item);
        public delegate System.Collections.IEnumerator OperationDelegate(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameModeData);
        /// <summary>
        /// Returns true when it has taken over the request. It receives StartGameModeCoroutine, so
        /// it can run the standard change itself, for example with forceReloadForSameGameMode set
        /// to false.
        /// </summary>
        public delegate bool GameModeReplacementDelegate(GameModeInfo gameModeInfo, IGameModeData gameModeData, GameModeStartingDelegate gameModeStartingDelegate);
        public delegate System.Collections.IEnumerator GameModeStartingDelegate(GameModeInfo startingGameModeInfo, IGameModeData startingGameModeData, bool forceReloadForSameGameMode);

        [SerializeField] private GameModeRulesSet _rulesSet;

        private GameModeRuntimeData _currentGameModeRuntimeData = null;
        private GameModeInfo _currentGameModeInfo = null;
        private GameModeInfo _previousGameModeInfo = null;

        /// <summary>
        /// Set for the span of a change. It becomes the current runtime data before the load
        /// coroutine starts, and that coroutine reads it through _currentGameModeRuntimeData.
        /// </summary>
        private GameModeRuntimeData _currentlyLoadingGameModeRuntimeData = null;

        /// <summary>
        /// Single-slot hooks that each Register method overwrites. BeforeLoad runs before any
        /// unload or load, BeforeStart runs after the pre-start operations and just before the mode
        /// starts, and PostStart runs once both unload and load are done.
        /// </summary>
        private OperationDelegate _beforeLoadOperation = null;
        private OperationDelegate _beforeStartOperation = null;
        private OperationDelegate _postStartOperation = null;

        /// <summary>
        /// Checked in insertion order; the first function that returns true consumes the request.
        /// </summary>
        private System.Collections.Generic.List<GameModeReplacementDelegate> _replaceGameModeFunctionList = new System.Collections.Generic.List<GameModeReplacementDelegate>();

        /// <summary>
        /// Each starting coroutine enqueues its info and waits until that info reaches the head. It
        /// is dequeued only at the very end, so a second change cannot begin until the first has
        /// finished.
        /// </summary>
        private System.Collections.Generic.Queue<GameModeInfo> _startingGameModesQueue = new System.Collections.Generic.Queue<GameModeInfo>();
        private bool _isLoadingGamemode;

        private Action<GameModeInfo> _gameModeChangeRequestedEvent;
        private Action<GameModeInfo> _gameModeChangeFinishedEvent;
        private ActionRef<QueuedAsyncOperations> _gameModePreStartEvent;
        private Action<IGameMode> _gameModeStartedEvent;
        private Action<IGameMode> _gameModeStoppedEvent;
        private Action<GameModeInfo> _gameModeLoadingStartedEvent;
        private Action<GameModeInfo> _gameModeUnloadingEndedEvent;

        /// <summary>
        /// Per-scene reference counts. A scene with a mandatory reference stays loaded, and a scene
        /// with only optional references is deactivated rather than unloaded.
        /// </summary>
        private RefCountContainer<string> _mandatoryScenesRefCount = new RefCountContainer<string>();
        private RefCountContainer<string> _optionalScenesRefCount = new RefCountContainer<string>();
        /// <summary>
        /// Guards the two counters and the two cache lists that UpdateScenesRefCount rewrites on
        /// every call.
        /// </summary>
        private object _containersAccessLock = new object();

        /// <summary>
        /// Reused scratch lists, so a ref-count update does not allocate new lists.
        /// </summary>
        private System.Collections.Generic.List<string> _mandatoryScenesCache = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.List<string> _optionalScenesCache = new System.Collections.Generic.List<string>();

        public GameModeRulesSet RulesSet => _rulesSet;
        public GameModeRuntimeData CurrentGameModeRuntimeData => _currentGameModeRuntimeData;
        public GameModeInfo CurrentGameModeInfo => _currentGameModeInfo;
        public GameModeInfo PreviousGameModeInfo => _previousGameModeInfo;
        public GameModeRuntimeData CurrentlyLoadingGameModeRuntimeData => _currentlyLoadingGameModeRuntimeData;
        public OperationDelegate BeforeLoadOperation => _beforeLoadOperation;
        public OperationDelegate BeforeStartOperation => _beforeStartOperation;
        public OperationDelegate PostStartOperation => _postStartOperation;

        public float SceneLoadingProgression => SceneLoadManager.Instance.LoadingProgression;
        public IGameMode CurrentGameMode
        {
            get
            {
                if (_currentGameModeRuntimeData != null)
                {
                    return _currentGameModeRuntimeData.RuntimeGameMode;
                }

                return null;
            }
        }

        /// <summary>
        /// Every event here removes the handler before adding it. Subscribing the same delegate
        /// twice leaves it registered once, and a single remove detaches it.
        /// </summary>
        public event Action<GameModeInfo> GameModeChangeRequested
        {
            add
            {
                _gameModeChangeRequestedEvent -= value;
                _gameModeChangeRequestedEvent += value;
            }
            remove
            {
                _gameModeChangeRequestedEvent -= value;
            }
        }

        public event Action<GameModeInfo> GameModeChangeFinished
        {
            add
            {
                _gameModeChangeFinishedEvent -= value;
                _gameModeChangeFinishedEvent += value;
            }
            remove
            {
                _gameModeChangeFinishedEvent -= value;
            }
        }

        public event ActionRef<QueuedAsyncOperations> GameModePreStarted
        {
            add
            {
                _gameModePreStartEvent -= value;
                _gameModePreStartEvent += value;
            }
            remove
            {
                _gameModePreStartEvent -= value;
            }
        }

        public event Action<IGameMode> GameModeStarted
        {
            add
            {
                _gameModeStartedEvent -= value;
                _gameModeStartedEvent += value;
            }
            remove
            {
                _gameModeStartedEvent -= value;
            }
        }

        public event Action<IGameMode> GameModeStopped
        {
            add
            {
                _gameModeStoppedEvent -= value;
                _gameModeStoppedEvent += value;
            }
            remove
            {
                _gameModeStoppedEvent -= value;
            }
        }

        public event Action<GameModeInfo> GameModeLoadingStarted
        {
            add
            {
                _gameModeLoadingStartedEvent -= value;
                _gameModeLoadingStartedEvent += value;
            }
            remove
            {
                _gameModeLoadingStartedEvent -= value;
            }
        }

        public event Action<GameModeInfo> GameModeUnloadingEnded
        {
            add
            {
                _gameModeUnloadingEndedEvent -= value;
                _gameModeUnloadingEndedEvent += value;
            }
            remove
            {
                _gameModeUnloadingEndedEvent -= value;
            }
        }

        /// <summary>
        /// Global mandatory scenes are retained once here. Mode changes release only what each
        /// mode's info retained, so UnloadUnrequiredScenes keeps these scenes across switches.
        /// </summary>
        protected override void Initialized()
        {
            base.Initialized();
            if(_rulesSet != null)
            {
                _mandatoryScenesRefCount.RetainRange(_rulesSet.GlobalMandatoryScenes);
            }
        }

        /// <summary>
        /// Clears the hooks, replacement functions and mode state, and disposes both ref-count
        /// containers before the base teardown.
        /// </summary>
        protected override void OnDestroy()
        {
            _rulesSet = null;

            _currentGameModeRuntimeData = null;
            _currentGameModeInfo = null;
            _previousGameModeInfo = null;

            _currentlyLoadingGameModeRuntimeData = null;

            _beforeLoadOperation = null;
            _beforeStartOperation = null;
            _postStartOperation = null;

            _replaceGameModeFunctionList.Clear();

            _mandatoryScenesRefCount.Dispose();
            _mandatoryScenesRefCount = null;
            _optionalScenesRefCount.Dispose();
            _optionalScenesRefCount = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Builds the info for the rules set's starting mode, with the rules set's starting scene
        /// as the single required scene.
        /// </summary>
        public GameModeInfo CreateDefaultStartingGameModeInfo()
        {
            return new GameModeInfo(_rulesSet.StartingMode, new System.Collections.Generic.List<string> { _rulesSet.StartingScene });
        }

        /// <summary>
        /// Replays the previous info without game mode data. The returned Task is not awaited, so
        /// this call returns before the change completes.
        /// </summary>
        public void StartPreviousGameMode()
        {
            if (_previousGameModeInfo == null)
            {
                Logger.LogError(GetType().Name, "There is no previous game mode to start.");
                return;
            }

            StartGameMode(_previousGameModeInfo);
        }

        /// <summary>
        /// Rejected with an error while another change is loading. The returned Task completes when
        /// the whole change coroutine ends, or at once when the call is rejected or a replacement
        /// function takes it.
        /// </summary>
        public async Task StartGameMode(GameModeInfo newGameModeInfo, IGameModeData gameModeData = null)
        {
            if (_isLoadingGamemode)
            {
                Logger.LogError(GetType().Name, "Gamemode is already loading...");
                return;
            }

            if (TryReplaceGameMode(newGameModeInfo, gameModeData))
                return;

            await StartAsTask(StartGameModeCoroutine(newGameModeInfo, gameModeData));
        }

        /// <summary>
        /// On this path forceReloadForSameGameMode defaults to true; replacement functions receive
        /// this method and may pass false.
        /// </summary>
        private System.Collections.IEnumerator StartGameModeCoroutine(GameModeInfo newGameModeInfo, IGameModeData gameModeData = null, bool forceReloadForSameGameMode = true)
        {
            _isLoadingGamemode = true;

            // Enqueue first, then wait for the head, so a change started while another is queued
            // runs only after the earlier one has dequeued itself.
            _startingGameModesQueue.Enqueue(newGameModeInfo);
            while (_startingGameModesQueue.Peek() != newGameModeInfo)
                yield return null;

            // The new scenes are retained before the unload coroutine releases the old mode's
            // scenes, so a scene both modes need never drops to zero and is not unloaded in
            // between. Example: the old mode needs Hub and Level1 and the new one needs Hub and
            // Level2; with one prior reference, Hub goes to 2 and back to 1, while Level1 falls to
            // 0 and is unloaded.
            UpdateScenesRefCount(newGameModeInfo, true);

            _currentlyLoadingGameModeRuntimeData = new GameModeRuntimeData(newGameModeInfo.RequiredScenes, newGameModeInfo.GameModeType, gameModeData);

            _gameModeChangeRequestedEvent?.SafeInvoke(newGameModeInfo);

            if (_beforeLoadOperation != null)
                yield return _beforeLoadOperation.Invoke(newGameModeInfo.GameModeType, gameModeData);

            // Raises the priority of Unity's background loading during the unload and load; it is
            // restored to Normal once both finish.
            Application.backgroundLoadingPriority = ThreadPriority.High;

            var operations = new System.Collections.Generic.List<Coroutine>();
            // The unload coroutine gets the old data and info before the fields below are
            // overwritten, so it still stops the outgoing mode.
            Coroutine unloadCoroutine = StartCoroutine(UnloadGameModeCoroutine(_currentGameModeRuntimeData, _currentGameModeInfo, newGameModeInfo, forceReloadForSameGameMode));
            _previousGameModeInfo = _currentGameModeInfo;
            _currentGameModeInfo = newGameModeInfo;
            // This must be set before the load coroutine starts, because LoadGameModeCoroutine
            // works on _currentGameModeRuntimeData.
            _currentGameModeRuntimeData = _currentlyLoadingGameModeRuntimeData;

            // By now _currentGameModeInfo already holds the new info, so this branch runs whenever
            // forceReloadForSameGameMode is true, and the unload then finishes before the load
            // starts. Otherwise both coroutines run side by side and are awaited together below.
            if(_currentGameModeInfo != null && _currentGameModeInfo.GameModeType == newGameModeInfo.GameModeType && forceReloadForSameGameMode)
            {
                yield return unloadCoroutine;
            }
            else
            {
                operations.Add(unloadCoroutine);
            }

            Coroutine loadCoroutine = StartCoroutine(LoadGameModeCoroutine(newGameModeInfo));
            operations.Add(loadCoroutine);

            // Unity runs the yielded enumerator as a nested routine. It yields each collected
            // Coroutine in turn, so this waits until every one has finished.
            yield return operations.GetEnumerator();
            Application.backgroundLoadingPriority = ThreadPriority.Normal;

            if (_postStartOperation != null)
                yield return _postStartOperation.Invoke(newGameModeInfo.GameModeType, gameModeData);

            // Raised even when the load coroutine found no game mode and started none.
            _gameModeChangeFinishedEvent?.SafeInvoke(newGameModeInfo);

            _currentlyLoadingGameModeRuntimeData = null;
            // Dequeued last, so the next queued change proceeds only after this one has fully
            // finished.
            _startingGameModesQueue.Dequeue();
            _isLoadingGamemode = false;
        }

        public void StopGameMode()
        {

        }

        /// <summary>
        /// The count is read once before the loop, and the first function that returns true ends
        /// the search.
        /// </summary>
        private bool TryReplaceGameMode(GameModeInfo newGameModeInfo, IGameModeData gameModeData = null)
        {
            for (int i = _replaceGameModeFunctionList.Count, index = 0; index < i; ++index)
            {
                if (_replaceGameModeFunctionList[index].Invoke(newGameModeInfo, gameModeData, StartGameModeCoroutine))
                    return true;
            }

            return false;
        }

        public int GetQueuedSartingGameModesCount()
        {
            return _startingGameModesQueue?.Count ?? 0;
        }

        /// <summary>
        /// Scans a snapshot of the queue, including the change in progress at its head, for an info
        /// of the given type; null entries are skipped.
        /// </summary>
        public bool IsGameModeTypeQueued(ProjectSpecificGameMode projectSpecificGameMode)
        {
            if (_startingGameModesQueue == null)
                return false;

            int count = _startingGameModesQueue.Count;
            if (count <= 0)
                return false;

            GameModeInfo[] queuedGameModes = _startingGameModesQueue.ToArray();
            for (int i = 0; i < count; i++)
            {
                var gameModeInfo = queuedGameModes[i];
                if (gameModeInfo != null && gameModeInfo.GameModeType == projectSpecificGameMode)
                    return true;
            }

            return false;
        }

        public void AddReplaceGameModeFunction(GameModeReplacementDelegate replacementDelegate)
        {
            _replaceGameModeFunctionList.Add(replacementDelegate);
        }

        /// <summary>
        /// Only one hook is kept: registering again replaces it and logs a warning.
        /// </summary>
        public void RegisterBeforeLoad(OperationDelegate beforeLoad)
        {
            if (_beforeLoadOperation != null)
            {
                Logger.LogWarning(GetType().Name, "The BeforeLoad is already registered, you are overriding it by calling the method.");
            }
            _beforeLoadOperation = beforeLoad;
        }

        public void RegisterBeforeStart(OperationDelegate beforeStart)
        {
            if (_beforeStartOperation != null)
            {
                Logger.LogWarning(GetType().Name, "The BeforeStart is already registered, you are overriding it by calling the method.");
            }
            _beforeStartOperation = beforeStart;
        }

        public void RegisterPostStart(OperationDelegate postStart)
        {
            if (_postStartOperation != null)
            {
                Logger.LogWarning(GetType().Name, "The PostStart is already registered, you are overriding it by calling the method.");
            }
            _postStartOperation = postStart;
        }

        /// <summary>
        /// Runs after the new scenes have been retained and works on _currentGameModeRuntimeData,
        /// which already holds the new mode's data.
        /// </summary>
        private System.Collections.IEnumerator LoadGameModeCoroutine(GameModeInfo info)
        {
            // Notify the GameMode is loading.
            _gameModeLoadingStartedEvent?.SafeInvoke(info);

            // Load the scenes.
            {
                System.Collections.Generic.List<string> scenesToLoad = null;
                // Walks every scene still referenced as mandatory, global ones included, so a
                // scene unloaded by a forced reload is loaded again here.
                foreach (var sceneName in _mandatoryScenesRefCount)
                {
                    Scene scene = SceneManager.GetSceneByName(sceneName);
                    // Mandatory scenes that have not been loaded are always scenes that need to be loaded.
                    if (!scene.isLoaded)
                    {
                        scenesToLoad ??= new System.Collections.Generic.List<string>();
                        scenesToLoad.Add(sceneName);
                    }
                }

                if (scenesToLoad != null)
                {
                    yield return SceneLoadManager.Instance.LoadScenes(scenesToLoad);
                }
            }
            // The searches below cover all loaded scenes, not only the ones loaded just now.
            var loadedScenes = SceneLoadManager.Instance.LoadedScenes;

            // Find the GameMode in the newly loaded scenes.
            if (_currentGameModeRuntimeData.RuntimeGameMode == null)
            {
                // The first loaded scene that yields a mode of the requested type wins. The search
                // is skipped if the runtime data already has a mode.
                foreach (var scene in loadedScenes)
                {
                    var retrievedGameMode = GameModeHelpers.RetrieveGameModeInScene(info.GameModeType, scene);
                    if (retrievedGameMode != null)
                    {
                        _currentGameModeRuntimeData.RuntimeGameMode = retrievedGameMode;
                        break;
                    }
                }
            }

            // Find the Settings in the newly loaded scenes.
            var doesModeRequirerSetting = GameManagerHelpers.DoesModeRequireSettings(_currentGameModeRuntimeData.ModeType);
            // Settings are looked up only for mode types that require them, on the root objects of
            // each loaded scene. The inner break leaves one scene, and the check below leaves the
            // outer loop.
            if (_currentGameModeRuntimeData.RuntimeSettings == null && doesModeRequirerSetting)
            {
                foreach (var scene in loadedScenes)
                {
                    foreach (var obj in scene.GetRootGameObjects())
                    {
                        var retrievedSettings = GameManagerHelpers.GetGameModeSettings(info.GameModeType, obj);
                        if (retrievedSettings != null)
                        {
                            _currentGameModeRuntimeData.RuntimeSettings = retrievedSettings;
                            break;
                        }
                    }

                    if (_currentGameModeRuntimeData.RuntimeSettings != null)
                    {
                        break;
                    }
                }
            }

            // Enable mandatory scenes that were disabled and the active one.
            var activeSceneName = ComputeActiveScene(loadedScenes, info.RequiredScenes, _currentGameModeRuntimeData.ModeType, _currentGameModeRuntimeData.Rule);
            // Reactivates every mandatory scene, undoing the deactivation UnloadUnrequiredScenes
            // applies to optional-only scenes, and makes the computed scene Unity's active scene.
            foreach (var id in _mandatoryScenesRefCount)
            {
                Scene mandatoryScene = SceneManager.GetSceneByName(id);
                mandatoryScene.SetRootsActive(true);

                if (id == activeSceneName)
                {
                    SceneManager.SetActiveScene(mandatoryScene);
                }
            }

            // Without a mode the routine ends here, with no pre-start operations, no BeforeStart
            // hook and no GameModeStarted event; the outer coroutine still finishes the change.
            if (_currentGameModeRuntimeData.RuntimeGameMode == null)
            {
                Logger.LogError(GetType().Name, "No GameMode of type " + info.GameModeType + " could be found in the loaded levels => No GameMode start, pray for the best.");
                yield break;
            }

            // The mode first, then GameModePreStarted subscribers, add operations to this
            // container by ref. It is executed once and polled every frame until it is done.
            var loadOperations = new QueuedAsyncOperations();
            CurrentGameMode.PreStartGameMode(_currentGameModeRuntimeData, ref loadOperations);
            _gameModePreStartEvent?.Invoke(ref loadOperations);

            // Start the pre-start operations if any are registered
            ((IAsyncOperation)loadOperations).Execute();
            while (!((IAsyncOperation)loadOperations).IsDone)
                yield return null;

            // BeforeStart receives the runtime data's RuntimeData rather than the data passed to
            // StartGameMode.
            if (_beforeStartOperation != null)
            {
                yield return _beforeStartOperation.Invoke(info.GameModeType, _currentGameModeRuntimeData.RuntimeData);
            }

            CurrentGameMode.StartGameMode();
            _gameModeStartedEvent?.SafeInvoke(CurrentGameMode);
        }

        /// <summary>
        /// Returns at once when there was no previous mode, so no GameModeUnloadingEnded is raised
        /// for the first change.
        /// </summary>
        private System.Collections.IEnumerator UnloadGameModeCoroutine(GameModeRuntimeData gameModeToUnloadRuntimeData, GameModeInfo gameModeToUnloadInfo, GameModeInfo nextMode, bool forceReloadForSameGameMode)
        {
            if (gameModeToUnloadRuntimeData == null)
                yield break;

            // The mode is stopped, post-stopped and announced before any scene is unloaded, so its
            // objects still exist while it shuts down.
            if (gameModeToUnloadRuntimeData.RuntimeGameMode != null)
            {
                gameModeToUnloadRuntimeData.RuntimeGameMode.StopGameMode();
                gameModeToUnloadRuntimeData.RuntimeGameMode.PostStopGameMode();
                _gameModeStoppedEvent?.SafeInvoke(gameModeToUnloadRuntimeData.RuntimeGameMode);
            }

            // Unload the game mode scene and scenes that are no longer required for any GameMode, if we use the additive method.
            UpdateScenesRefCount(gameModeToUnloadInfo, false);

            yield return UnloadUnrequiredScenes();

            // On a forced reload, the scene holding the old mode's object is also unloaded, even
            // if it is still counted as mandatory. The load coroutine then finds it unloaded and
            // loads a fresh copy.
            if (forceReloadForSameGameMode && gameModeToUnloadRuntimeData.RuntimeGameMode != null)
            {
                var scene = gameModeToUnloadRuntimeData.RuntimeGameMode.gameObject.scene;
                yield return SceneLoadManager.Instance.UnloadScene(scene);
            }

            _gameModeUnloadingEndedEvent?.SafeInvoke(gameModeToUnloadInfo);
        }

        /// <summary>
        /// Works on a copy of SceneLoadManager's loaded scenes, so the loop is unaffected if that
        /// list changes as scenes unload. Scenes with a mandatory reference are left alone,
        /// optional-only scenes stay loaded with their roots deactivated, and the rest are unloaded
        /// one at a time.
        /// </summary>
        private System.Collections.IEnumerator UnloadUnrequiredScenes()
        {
            var scenesToUnload = new System.Collections.Generic.List<Scene>(SceneLoadManager.Instance.LoadedScenes);
            foreach (var scene in scenesToUnload)
            {
                if (!_mandatoryScenesRefCount.HasReferenceForKey(scene.name))
                {
                    if (_optionalScenesRefCount.HasReferenceForKey(scene.name))
                    {
                        IDrasarioLogger.LogDebug<CoreTags.GameMode>(GetType().Name, "Deactivating scene " + scene.name + " since it is only optional.");
                        scene.SetRootsActive(false);
                    }
                    else
                    {
                        yield return SceneLoadManager.Instance.UnloadScene(scene);
                    }
                }
            }
        }

        /// <summary>
        /// Under the lock, clears the shared caches, refills them from the info, then retains or
        /// releases each listed name once per listing.
        /// </summary>
        private void UpdateScenesRefCount(GameModeInfo gameModeInfo, bool retain)
        {
            lock (_containersAccessLock)
            {
                _mandatoryScenesCache.Clear();
                _optionalScenesCache.Clear();
                PopulateRequiredScenes(gameModeInfo, ref _mandatoryScenesCache, ref _optionalScenesCache);

                if (retain)
                {
                    _mandatoryScenesRefCount.RetainRange(_mandatoryScenesCache);
                    _optionalScenesRefCount.RetainRange(_optionalScenesCache);
                }
                else
                {
                    _mandatoryScenesRefCount.ReleaseRange(_mandatoryScenesCache);
                    _optionalScenesRefCount.ReleaseRange(_optionalScenesCache);
                }
                IDrasarioLogger.LogDebug<CoreTags.GameMode>(GetType().Name,
                    "Scenes " + (retain ? "added to" : "removed from") + " RefCounts: Mandatory=" + _mandatoryScenesCache.ToEnumerationString() + ", Optional=" + _optionalScenesCache.ToEnumerationString() + ".\n"
                    + $"_mandatoryScenesRefCount is now {_mandatoryScenesRefCount}.\n"
                    + $"_optionalScenesRefCount is now {_optionalScenesRefCount}.\n");
            }
        }

        /// <summary>
        /// Mandatory names are the info's RequiredScenes plus the scenes attached by the rule for
        /// the mode type; optional names are the info's OptionalScenes. Duplicates are kept, so a
        /// name listed twice is retained twice and later released twice, which keeps the counts
        /// balanced.
        /// </summary>
        protected virtual void PopulateRequiredScenes(GameModeInfo gameModeInfo, ref System.Collections.Generic.List<string> mandatoryScenes, ref System.Collections.Generic.List<string> optionalScenes)
        {
            // Add the scene of the GameModeInfo as mandatory.
            SafeAddScenes(gameModeInfo.RequiredScenes, ref mandatoryScenes);

            // Add the mandatory scenes of the GameMode.
            var rule = _rulesSet.GetRule(gameModeInfo.GameModeType);
            SafeAddScenes(rule?.AttachedScenes, ref mandatoryScenes);

            // Add the optional scenes.
            SafeAddScenes(gameModeInfo.OptionalScenes, ref optionalScenes);
        }

        /// <summary>
        /// Picks the first required scene, else the first scene the rule attaches, else an empty
        /// string after a warning; loadedScenes is not consulted.
        /// </summary>
        protected virtual string ComputeActiveScene(in System.Collections.Generic.IReadOnlyList<Scene> loadedScenes, in System.Collections.Generic.IReadOnlyList<string> requiredScenes,
            in ProjectSpecificGameMode gameModeType, in GameModeRule rule)
        {
            if (requiredScenes != null && requiredScenes.Count > 0)
            {
                return requiredScenes[0];
            }
            else if (rule.AttachedScenes != null && rule.AttachedScenes.Count > 0)
            {
                return rule.AttachedScenes[0];
            }
            else
            {
                IDrasarioLogger.LogWarning<CoreTags.GameMode>($"Could not find an active scene for game mode {gameModeType}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Appends to scenes without clearing it, skipping a null sequence and any null, empty or
        /// whitespace name.
        /// </summary>
        protected void SafeAddScenes(System.Collections.Generic.IEnumerable<string> scenesNames, ref System.Collections.Generic.List<string> scenes)
        {
            if (scenesNames == null)
                return;

            foreach (string scene in scenesNames)
            {
                if (!scene.IsNullOrWhiteSpace())
                    scenes.Add(scene);
            }
        }

        /// <summary>
        /// Bridges coroutines to async callers: the task's result is set to true only after the
        /// coroutine and everything it yields have finished.
        /// </summary>
        private Task<bool> StartAsTask(System.Collections.IEnumerator coroutine)
        {
            var tcs = new TaskCompletionSource<bool>();
            StartCoroutine(RunCoroutineAndSignalTask(coroutine, tcs));
            return tcs.Task;
        }

        private System.Collections.IEnumerator RunCoroutineAndSignalTask(System.Collections.IEnumerator coroutine, TaskCompletionSource<bool> taskCompletionSource)
        {
            // Running the coroutine as its own Coroutine and yielding it makes this routine wait
            // for it to end.
            yield return StartCoroutine(coroutine);
            taskCompletionSource?.TrySetResult(true);
        }
    }
}
