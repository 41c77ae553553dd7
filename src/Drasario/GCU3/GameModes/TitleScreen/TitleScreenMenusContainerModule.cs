/*
 * Title screen UI module. The base class handles the menus container prefab, and this class adds a
 * separate animated background. During pre-start the background is loaded through its addressable
 * reference and the loading is registered as one of the game mode's required operations. When
 * loading finishes, the background is instantiated and handed to the container prefab instance. On
 * start the prefab's animated background is played. Delete destroys the instantiated background
 * and releases the loaded asset.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Graphics.PostProcessing;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.TitleScreen
{
    // ====================================================================== //
    public sealed class TitleScreenMenusContainerModule : IGameModeUIModule<TitleScreenMenusContainer>
    {
        // ====================================================================== //
        //
        // PRIVATE
        //
        // ====================================================================== //
        #region Fields
        private AssetReference _titleBackgroundRef;
        /// <summary>
        /// Set only after the background asset has loaded.
        /// </summary>
        private TitleScreenAnimatedBackground _titleBackgroundInstance;
        #endregion
        // ====================================================================== //
        //
        // PUBLIC
        //
        // ====================================================================== //
        #region Constructor + destructors
        public TitleScreenMenusContainerModule(IGameMode gameMode, TitleScreenMenusContainerModuleParameters parameters, AssetReference titleBackgroundRef) : base(gameMode, parameters.TitleScreenMenusContainerPrefabAsset, true)
        {
            // A null reference means no background is loaded or instantiated.
            _titleBackgroundRef = titleBackgroundRef;
        }

        // ====================================================================== //
        public override void Delete()
        {
            // The instance is destroyed before the asset is released, so it does not outlive the
            // loaded asset; the release happens only if the asset was actually loaded.
            if (_titleBackgroundInstance != null == true)
            {
                GameObject.Destroy(_titleBackgroundInstance.gameObject);
                _titleBackgroundInstance = null;
            }

            if (_titleBackgroundRef != null == true)
            {
                if (_titleBackgroundRef.Asset != null == true)
                    _titleBackgroundRef.ReleaseAsset();
                _titleBackgroundRef = null;
            }

            base.Delete();
        }

        // ====================================================================== //
        //
        // INTERFACE IGameModeModule
        //
        // ====================================================================== //

        // ====================================================================== //
        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // Adding the loading to gameModeRequiredOperations lets the game mode wait for the
            // background as part of pre-start.
            if (_titleBackgroundRef != null)
            {
                AsyncOperationHandle<GameObject> backgroundLoading = _titleBackgroundRef.LoadAssetAsync<GameObject>();
                // An invalid handle registers no operation, so OnTitleBackgroundLoadingDone never
                // runs and no background appears.
                if (backgroundLoading.IsValid())
                {
                    IAsyncOperation operation = new IAsyncOperation(backgroundLoading, "Loading title menu background");
                    gameModeRequiredOperations.AddOperation(operation);
                    operation.Done += OnTitleBackgroundLoadingDone;
                }
            }
        }

        // ====================================================================== //
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Each null-conditional skips playback when the prefab instance or its animated
            // background is missing.
            PrefabInstance?.AnimatedBackground?.Play();
        }

        // ====================================================================== //
        //
        // PRIVATE
        //
        // ====================================================================== //

        // ====================================================================== //
        private void OnTitleBackgroundLoadingDone(IAsyncOperation operation)
        {
            // Unsubscribes first, so the handler runs once per loading operation.
            operation.Done -= OnTitleBackgroundLoadingDone;

            if (_titleBackgroundRef?.Asset != null == true)
            {
                // Relies on PrefabInstance existing by the time loading finishes; a load that
                // produced no asset leaves the title screen without a background.
                _titleBackgroundInstance = GameObject.Instantiate(_titleBackgroundRef.Asset as GameObject).GetComponent<TitleScreenAnimatedBackground>();
                PrefabInstance.SetBackground(_titleBackgroundInstance);
            }
        }
        #endregion
        // ====================================================================== //
    }
}
