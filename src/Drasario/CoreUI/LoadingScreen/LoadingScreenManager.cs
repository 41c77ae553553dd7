using Drasario.Common;
using Drasario.Core.Game;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI.LoadingScreen
{
    /// <summary>
    /// <para>Resposible for showing/hiding the <see cref="ILoadingScreen"/></para>
    /// </summary>
    [UseVisualElements]
    public class LoadingScreenManager : IGenericManager<LoadingScreenManager>
    {
        private ILoadingScreen _loadingScreen;
        private GameObject _loadingScreenGO;
        private AssetReference _loadingScreenAssetRef;

        [SerializeField] private AssetReference _defaultLoadingScreen;

        [SerializeField] private List<LoadingScreenGameModeOverride> _loadingScreenOverrides;

        /// <summary>
        /// The loading screen is shown from the before-load hook and hidden from the post-start
        /// hook, so it covers the whole load and start of a game mode.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            GameModeManager.OperationDelegate showDelegate = Show;
            GameModeManager.OperationDelegate hideDelegate = Hide;

            GameModeManager.Instance.RegisterBeforeLoad(showDelegate);
            GameModeManager.Instance.RegisterPostStart(hideDelegate);
        }

        protected override void OnDestroy()
        {
            // Make sure we clear the reference for the next scene.
            _loadingScreen = null;
            _loadingScreenGO = null;
            _loadingScreenAssetRef = null;

            base.OnDestroy();
        }

        /// <summary>
        /// <para>Try to find retrieve the overriden asset reference for the corresponding GameMode/project specific type  </para>
        /// <para>Return the default one if no override was found</para>
        /// </summary>
        /// <param name="projectSpecificGameMode">The project-specific Id of the Game Mode</param>
        /// <param name="gameModeData"></param>
        /// <returns>The match Overriden asset reference for the provided gameModeId or the _defaultLoadingScreen if none was found</returns>
        protected virtual AssetReference GetCorrespondingLoadingScreenAssetRef(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameModeData)
        {
            // Overrides are scanned in list order and the first one for the mode with a non-null
            // reference wins; a matching entry with a null reference is logged and skipped.
            for (int i = _loadingScreenOverrides.Count, j = 0; j < i; j++)
            {
                LoadingScreenGameModeOverride loadingScreenOverride = _loadingScreenOverrides[j];
                if (loadingScreenOverride.GameMode == projectSpecificGameMode)
                {
                    if (loadingScreenOverride.LoadingScreen == null)
                    {
                        Logger.LogError(GetType().Name, $"A LoadingScreenOverrides have null Adressable");
                    }
                    else
                    {
                        return loadingScreenOverride.LoadingScreen;
                    }
                }
            }

            if (_defaultLoadingScreen == null)
                Logger.LogError(GetType().Name, $"_defaultLoadingScreen is null");

            // May return null when no override matches and no default is set; Show then
            // dereferences it.
            return _defaultLoadingScreen;
        }


        /// <summary>
        /// <para>Loading the loading screen adressable</para>
        /// <para>Then showing it</para>
        /// </summary>
        /// <param name="projectSpecificGameMode"></param>
        /// <param name="gameModeData"></param>
        /// <returns></returns>
        private IEnumerator Show(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameModeData)
        {
            // The chosen reference is kept because Hide must release the instance through the same
            // reference that instantiated it.
            _loadingScreenAssetRef = GetCorrespondingLoadingScreenAssetRef(projectSpecificGameMode, gameModeData);

            // Parented under this manager without keeping world position, so the screen is
            // destroyed along with the manager.
            AsyncOperationHandle<GameObject> handle = _loadingScreenAssetRef.InstantiateAsync(transform, false);
            yield return handle;

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result != null)
            {
                _loadingScreenGO = handle.Result.gameObject;
                _loadingScreen = _loadingScreenGO.GetComponent<ILoadingScreen>();
            }
            else
            {
                Logger.LogError(GetType().Name, $"Error loading LoadingScreen");
            }

            // Reached even when loading failed, in which case _loadingScreen may still be null
            // here.
            var initTask = _loadingScreen.Init(gameModeData);
            yield return initTask.AsCoroutine();
            yield return _loadingScreen.ShowAsync();
        }

        /// <summary>
        /// <para>Hide the loading screen eventually</para>
        /// <para>Unnload the addressable</para>
        /// </summary>
        /// <param name="projectSpecificGameMode"></param>
        /// <param name="gameModeData"></param>
        /// <returns></returns>
        private IEnumerator Hide(ProjectSpecificGameMode projectSpecificGameMode, IGameModeData gameModeData)
        {
            // Hide can run before any Show has finished, or after a previous Hide already cleared
            // the screen.
            if (_loadingScreen == null)
            {
                Logger.LogWarning(GetType().Name, $"No loading screen setup yet.");
                yield break;
            }

            yield return _loadingScreen.HideAsync();
            // Release only after the hide animation completes, otherwise the instance disappears
            // mid-transition.
            _loadingScreenAssetRef.ReleaseInstance(_loadingScreenGO);
            _loadingScreen = null;
        }
    }
}
