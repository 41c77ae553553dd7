/*
 * Specializes the prefab spawner for UI whose component can show and hide itself, spawning it
 * under the game mode's UI root. Show and Hide act on the copy, first creating it when the asset
 * is already loaded. ShowAsync and TryShowAsync start a load when no copy exists, and
 * OnPrefabInstantiated shows the copy. TryShowAsync callers wait on a shared TaskCompletionSource.
 * Instantiation completes it with true; Delete or a refused load completes it with false.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.Core.Game
{
    public abstract class IGameModeUIModule<t_ui> : IGameModePrefabSpawnerModule<t_ui>, IGameModeUIModule
        where t_ui : Component, IToggleableUI
    {
        /// <summary>
        /// Created by the first TryShowAsync that has to wait, and cleared after the wait, by
        /// Delete or by a refused load.
        /// </summary>
        private TaskCompletionSource<bool> _prefabLoadingCompletionSource;
        
        //-------------------------------------------------------------------------------------------------
        protected IGameModeUIModule( IGameMode gameMode, AssetReference assetRef, bool preload) : base(gameMode, assetRef, preload){}

        //-------------------------------------------------------------------------------------------------
        protected IGameModeUIModule( IGameMode gameMode, string assetRefKey) : base(gameMode, assetRefKey){}


        //-------------------------------------------------------------------------------------------------
        public override void Delete()
        {
            // Base teardown runs first and drops the instantiation listeners, then any waiting
            // TryShowAsync gets false instead of waiting forever.
            base.Delete();

            if ( _prefabLoadingCompletionSource != null )
            {
                _prefabLoadingCompletionSource.TrySetResult(false);
                _prefabLoadingCompletionSource = null;
            }
        }
        
        //-------------------------------------------------------------------------------------------------
        public virtual void Show()
        {
            if( TryGetPrefabInstance(out t_ui prefabInstance) )
                prefabInstance.Show();
        }

        public virtual void Hide()
        {
            // Hiding goes through TryGetPrefabInstance, so it can create the copy from a loaded
            // asset just to hide it.
            if( TryGetPrefabInstance(out t_ui prefabInstance) )
                prefabInstance.Hide();
        }

        //-------------------------------------------------------------------------------------------------
        public virtual void ShowAsync()
        {
            if ( TryGetPrefabInstance(out t_ui prefabInstance) )
            {
                prefabInstance.Show();
            }
            else
            {
                // The event accessor deduplicates the subscription, so repeated calls during one
                // load show the copy once.
                PrefabInstantiated += OnPrefabInstantiated;
                TryLoadPrefab(out var h);
            }
        }

        //-------------------------------------------------------------------------------------------------
        public async Task<bool> TryShowAsync()
        {
            if ( TryGetPrefabInstance(out t_ui prefabInstance) )
            {
                prefabInstance.Show();
                return true;
            }
            
            // Overlapping calls share one source, so all of them are completed by instantiation.
            if (_prefabLoadingCompletionSource == null)
                _prefabLoadingCompletionSource = new TaskCompletionSource<bool>();
            var completionSource = _prefabLoadingCompletionSource;

            PrefabInstantiated += OnPrefabInstantiated;
            if (TryLoadPrefab(out var _) == false)
            {
                IDrasarioLogger.LogError<CoreTags.UI>(GetType().Name, "Failed  to creation loading handle");
                // Nothing was shown, so waiting callers and this one get false.
                completionSource.TrySetResult(false);
                _prefabLoadingCompletionSource = null;
                return false;
            }

            var result = await completionSource.Task;
            // The field is cleared only if no newer source replaced it, as when Delete nulled it
            // and a later call created another.
            if (_prefabLoadingCompletionSource == completionSource)
                _prefabLoadingCompletionSource = null;
            
            return result;
        }


        //-------------------------------------------------------------------------------------------------
        protected override void OnPrefabInstantiated(t_ui ui)
        {
            base.OnPrefabInstantiated(ui);
            // The base handler has already unsubscribed and activated the object, so Show runs on
            // an active object.
            ui.Show();

            if ( _prefabLoadingCompletionSource != null )
            {
                // The source stays in the field here; each waiting TryShowAsync clears it after
                // its await resumes.
                _prefabLoadingCompletionSource.TrySetResult(true);
            }
        }

        
        //-------------------------------------------------------------------------------------------------
        protected override Transform GetPrefabParent()
        {
            return GameModeManager.Instance.CurrentGameMode.UIRoot;
        }
    }
}

namespace Drasario.Core.Game
{
    /// <summary>
    /// A game mode module with a UI that UI states show and hide without knowing its type.
    /// </summary>
    public interface IGameModeUIModule
    {
        void Show();

        void Hide();

        void ShowAsync();
    }
}
