/*
 * Shows a loading screen around game mode changes by hooking three stages of the game mode
 * manager. Before loading, it fades to black, picks a loading screen asset from the specific pools
 * or the default, instantiates it and shows it. Before the new mode starts, it hides, releases and
 * destroys that screen. After start, it waits a short real-time delay, lifts the fade and clears
 * the remembered chapter. The last completed chapter comes from the story progression save module,
 * subscribed once the save strategy reaches the Loaded state, and it steers which screen is
 * chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.CoreUI.LoadingScreen;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;
using Object = UnityEngine.Object;

namespace Drasario.GCU3.Game.LoadingScreen
{
    [UseVisualElements]
    public sealed partial class GCU3LoadingScreenManager : IGenericManager<GCU3LoadingScreenManager>
    {
        [SerializeField, Tooltip("When loading begins, duration of 'game to black'")]
        private float _fadeInDuration = 0.5f;
        [SerializeField, Tooltip("When loading ends, duration of 'black to game'")]
        private float _fadeOutDuration = 0.5f;
        [SerializeField, Tooltip("When loading ends, dealy before going fading 'black to game'. Can help with messy stuff going on at Start.")]
        private float _fadeOutDelay = 0.1f;
        [SerializeField] private AssetReference _defaultLoadingScreen = null;
        [SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutsOnItems)] private List<GCU3LoadingScreensPool> _specificLoadingScreens = null;

        /// <summary>
        /// Set by chapter change events and reset to Invalid after each load finishes, so a
        /// completed chapter only affects the next loading screen choice.
        /// </summary>
        private UniqueId _lastCompletedChapter = UniqueId.Invalid;

        private ILoadingScreen _loadingScreen = null;
        private GameObject _loadingScreenGO = null;
        /// <summary>
        /// Kept so the asset loaded in ShowOperation can be released in BeforeStartOperation.
        /// </summary>
        private AssetReference _loadingScreenAssetRef = null;
        private GCU3StoryProgressionSaveModule _storyProgressionSaveModule = null;
        
        public UniqueId LastCompletedChapter => _lastCompletedChapter;
        
        protected override void Start()
        {
            base.Start();
            
            // Order of stages: ShowOperation before load, BeforeStartOperation before the mode
            // starts, HideOperation after it starts.
            GameModeManager.OperationDelegate showOperation = ShowOperation;
            GameModeManager.OperationDelegate postStartOperation = BeforeStartOperation;
            GameModeManager.OperationDelegate fadeOperation = HideOperation;
            GameModeManager.Instance.RegisterBeforeLoad(showOperation);
            GameModeManager.Instance.RegisterBeforeStart(postStartOperation);
            GameModeManager.Instance.RegisterPostStart(fadeOperation);
            
            TryPlugToChapterChange();
        }

        protected override void OnDestroy()
        {
            _loadingScreen = null;
            _loadingScreenGO = null;
            _loadingScreenAssetRef = null;
            
            // Set only once the chapter subscription has succeeded, so this check pairs the
            // unsubscribe with it.
            if (_storyProgressionSaveModule != null)
            {
                _storyProgressionSaveModule.StoryProgressionSaveData.ChapterChanged -= OnChapterChanged;
                _storyProgressionSaveModule = null;
            }

            base.OnDestroy();
        }

        private bool TryPlugToChapterChange()
        {
            // If saves are not loaded yet, wait for state changes and retry;
            // OnSaveStrategyStateChanged unsubscribes once a retry succeeds.
            if(GCU3SaveStrategy.Instance.CurrentState != Drasario.Game.Save.SaveStrategy.State.Loaded)
            {
                GCU3SaveStrategy.Instance.StateChanged += OnSaveStrategyStateChanged;
                return false;
            }

            _storyProgressionSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>();
            _storyProgressionSaveModule.StoryProgressionSaveData.ChapterChanged += OnChapterChanged;
            return true;
        }
        
        private AssetReference GetCorrespondingLoadingScreenAssetRef(in ProjectSpecificGameMode sourceMode, in ProjectSpecificGameMode targetMode, IGameModeData gameMode)
        {
            int count = _specificLoadingScreens?.Count ?? 0;
            // Pools are tried in list order and the first one that selects a screen wins;
            // otherwise the default is returned, even when it is null after logging.
            for(int i = 0; i < count; i++)
            {
                if(_specificLoadingScreens[i].TrySelectLoadingScreen(in sourceMode, in targetMode, in gameMode, in _lastCompletedChapter, out AssetReference reference))
                {
                    return reference;
                }
            }

            if (_defaultLoadingScreen == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>("_defaultLoadingScreen is null", this);
            }
            
            return _defaultLoadingScreen;
        }

        private IEnumerator ShowOperation(ProjectSpecificGameMode targetGameMode, IGameModeData gameMode)
        {
            // With no current mode runtime data, the source mode is None.
            ProjectSpecificGameMode sourceMode = Core.Game.GameModeManager.Instance.CurrentGameModeRuntimeData?.ModeType ?? ProjectSpecificGameMode.None;
            
            // Choose the loading screen
            _loadingScreenAssetRef = GetCorrespondingLoadingScreenAssetRef(in sourceMode, in targetGameMode, gameMode);
            
            // Start to load the asset
            AsyncOperationHandle<GameObject> handle = _loadingScreenAssetRef.LoadAssetAsync<GameObject>();
            
            // Get the screen fade
            if(GCU3FadeManager.HasInstance && _fadeInDuration > 0)
            {
                // The asset load was started just before this, so the fade to black and the asset
                // load overlap; the fade is skipped when there is no fade manager or its duration
                // is not positive.
                Task task = GCU3FadeManager.Instance.RegisterFaderRequest(this, _fadeInDuration);
                // Only an unfinished task is waited on.
                if (task is { IsCompleted: false })
                {
                    yield return task.AsCoroutine();
                }
            }
            
            if (!handle.IsDone)
            {
                yield return handle;
            }
            
            // On failure the screen fields stay null, so BeforeStartOperation later logs a warning
            // and skips, while the fade requested above stays registered until HideOperation.
            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                // The instance is parented under this manager.
                _loadingScreenGO = Object.Instantiate(handle.Result.gameObject, transform);
                _loadingScreen = _loadingScreenGO.GetComponent<ILoadingScreen>();
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>($"Loading screen failed to instantiate, check the assets. Selected AssetReference was {_loadingScreenAssetRef}", this);
                yield break;
            }

            // Init is awaited to completion before ShowAsync is started.
            Task initTask = _loadingScreen.Init(gameMode);
            if (!initTask.IsCompleted)
            {
                yield return initTask.AsCoroutine();
            }
            
            yield return _loadingScreen.ShowAsync();
        }

        private IEnumerator BeforeStartOperation(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameMode)
        {
            if (_loadingScreenGO == null)
            {
                Drasario.Common.Logger.LogWarning(GetType().Name, "No loading screen setup yet.");
                yield break;
            }
            
            // Hide & start screen
            yield return _loadingScreen.HideAsync();
            
            // Close loadingScreen
            _loadingScreenAssetRef.ReleaseAsset();
            // Asset release and destruction happen only after HideAsync finishes; clearing the
            // fields lets the next ShowOperation begin with empty state.
            Object.Destroy(_loadingScreenGO);
            _loadingScreen = null;
            _loadingScreenGO = null;
        }
        
        private IEnumerator HideOperation(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameMode)
        {
            // Wait for loading to end before fading back game
            yield return new WaitForSecondsRealtime(_fadeOutDelay);
            
            // The realtime wait ignores time scale; the fade request registered in ShowOperation
            // is then removed using the fade-out duration.
            if (GCU3FadeManager.HasInstance)
            {
                GCU3FadeManager.Instance.UnregisterFaderRequest(this, _fadeOutDuration);
            }
            // Clearing the chapter here means it only influences the loading screen of the load
            // that followed it.
            _lastCompletedChapter = UniqueId.Invalid;
        }

        private void OnSaveStrategyStateChanged(Drasario.Game.Save.SaveStrategy.State obj, Drasario.Game.Save.SaveStrategy.State lastState)
        {
            // Retried on every state change until the save module subscription is made.
            if (TryPlugToChapterChange())
            {
                GCU3SaveStrategy.Instance.StateChanged -= OnSaveStrategyStateChanged;
            }
        }

        private void OnChapterChanged(UniqueId completedChapterUid)
        {
            _lastCompletedChapter = completedChapterUid;
        }
    }
}
