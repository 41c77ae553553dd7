/*
 * Loads a menu prefab through an AddressableLoader, instantiates it under a parent transform, and
 * hands out the typed menu component. The latest request is stored in _isShowWanted, so a show or
 * hide issued during loading takes effect when OnAssetLoaded runs. OnAssetLoaded then completes
 * Task and raises MenuInstantiated. When the menu reports it was hidden, the instance is destroyed
 * and the asset released unless StayInMemory is set. An optional waiter display mode shows a
 * WaiterManager waiter while loading. DestroyInstance allows a later reload, while Delete tears
 * the loader down permanently.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.CoreUI
{
    public class MenuLoader<T> : IDeletable
        where T : IMenu
    {
        private AddressableLoader<GameObject> _adressableLoader;
        private T _menuInstance;
        private bool _isAssetLoading;
        /// <summary>
        /// Latest show or hide intent. It is read when loading finishes, because requests may
        /// arrive mid-load.
        /// </summary>
        private bool _isShowWanted;
        private IWaiterDisplayMode _waiterDisplayMode;
        private bool _stayInMemory;
        private Transform _assetParentTranform;
        /// <summary>
        /// Created anew for each load. Set with the instance, or cancelled on failure or
        /// destruction.
        /// </summary>
        private TaskCompletionSource<T> _loadingCompletionSource;

        public T MenuInstance
        {
            get
            {
                return _menuInstance;
            }
        }
        public bool IsAssetLoading
        {
            get
            {
                return _isAssetLoading;
            }
        }
        /// <summary>
        /// Null until a load is started, and again after the instance is destroyed.
        /// </summary>
        public Task<T> Task
        {
            get
            {
                if (_loadingCompletionSource == null)
                {
                    return null;
                }

                return _loadingCompletionSource.Task;
            }
        }
        public bool StayInMemory
        {
            get
            {
                return _stayInMemory;
            }
            set
            {
                _stayInMemory = value;
            }
        }

        private Action<T> _menuInstantiatedEvent;
        public event Action<T> MenuInstantiated
        {
            add
            {
                _menuInstantiatedEvent -= value;
                _menuInstantiatedEvent += value;
            }
            remove
            {
                _menuInstantiatedEvent -= value;
            }
        }
        private Action _menuDestroyedEvent;
        public event Action MenuDestroyed
        {
            add
            {
                _menuDestroyedEvent -= value;
                _menuDestroyedEvent += value;
            }
            remove
            {
                _menuDestroyedEvent -= value;
            }
        }
        public MenuLoader(AssetReference assetRef, IWaiterDisplayMode waiterDisplayMode = null, Transform assetParentTranform = null)
        {
            _adressableLoader = new AddressableLoader<GameObject>(assetRef);
            _adressableLoader.AssetLoaded += OnAssetLoaded;
            _waiterDisplayMode = waiterDisplayMode;
            _assetParentTranform = assetParentTranform;
        }
        public MenuLoader(string assetGUID, IWaiterDisplayMode waiterDisplayMode = null, Transform assetParentTranform = null)
        {
            _adressableLoader = new AddressableLoader<GameObject>(assetGUID);
            _adressableLoader.AssetLoaded += OnAssetLoaded;
            _waiterDisplayMode = waiterDisplayMode;
            _assetParentTranform = assetParentTranform;
        }

        /// <summary>
        /// Both failure branches cancel the task, free the waiter and clear the loading flag, so a
        /// later request can retry.
        /// </summary>
        private void OnAssetLoaded(GameObject gameObject)
        {
            if (gameObject == null)
            {
                _loadingCompletionSource.TrySetCanceled();
                RemoveWaiterIfNeeded();

                _isAssetLoading = false;
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Loaded Asset is null");
                return;
            }

            // An existing instance is destroyed and replaced so that only one menu copy is
            // tracked.
            if (_menuInstance != null)
            {
                UnityEngine.Object.Destroy(_menuInstance.gameObject);
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Menu was already instantiated !");
            }

            _menuInstance = InstantiateMenu(gameObject);

            if (_menuInstance == null)
            {
                _loadingCompletionSource.TrySetCanceled();
                RemoveWaiterIfNeeded();
                _isAssetLoading = false;
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Impossible to instantiate Menu");
                return;
            }

            RemoveWaiterIfNeeded();

            _isAssetLoading = false;

            if (_isShowWanted)
            {
                _menuInstance.MenuHidden += OnMenuHidden;
                _menuInstance.Show();
            }
            else
            {
                // Hiding before subscribing means any MenuHidden raised by this first Hide does
                // not reach OnMenuHidden.
                ForceHideMenu();
                _menuInstance.MenuHidden += OnMenuHidden;
            }

            // The task completes before MenuInstantiated fires, so handlers may await Task or read
            // MenuInstance.
            _loadingCompletionSource.TrySetResult(_menuInstance);
            _menuInstantiatedEvent?.Invoke(_menuInstance);
        }

        /// <summary>
        /// Pinned instances survive hiding. Otherwise the instance is destroyed and the asset
        /// released, so the next show reloads it.
        /// </summary>
        private void OnMenuHidden()
        {
            if (_menuInstance != null && !_stayInMemory)
            {
                DestroyInstance();
            }
        }

        /// <summary>
        /// Clears the instantiation handlers first. MenuDestroyed still fires for an existing
        /// instance before its handlers are cleared, then the addressable loader is disposed for
        /// good.
        /// </summary>
        public void Delete()
        {
            _menuInstantiatedEvent = null;
            DestroyInstanceInternal(false);
            _menuDestroyedEvent = null;
            _waiterDisplayMode = null;
            _assetParentTranform = null;
        }
        /// <summary>
        /// Resets both flags so a later load starts hidden and unpinned. The asset is released but
        /// the loader is kept for reloading.
        /// </summary>
        public void DestroyInstance()
        {
            _stayInMemory = false;
            _isShowWanted = false;
            DestroyInstanceInternal(true);
        }
        /// <summary>
        /// Loads without showing. The resulting instance is hidden and stays in memory when later
        /// hidden.
        /// </summary>
        public void PrecacheAndKeepInMemory(bool allowWaiterDuringPrecache = false)
        {
            _isShowWanted = false;
            _stayInMemory = true;

            if (_menuInstance == null && !_isAssetLoading)
            {
                TryLoadMenu(allowWaiterDuringPrecache);
            }
        }
        /// <summary>
        /// During a load this only records the wish, and OnAssetLoaded shows the menu. Once loaded,
        /// it shows the existing instance directly.
        /// </summary>
        public void RequestShow()
        {
            _isShowWanted = true;

            if (_menuInstance == null && !_isAssetLoading)
            {
                TryLoadMenu(true);
            }
            else if (_menuInstance != null && !_isAssetLoading)
            {
                _menuInstance.MenuHidden += OnMenuHidden;
                _menuInstance.Show();
            }
        }
        public void RequestHide()
        {
            _isShowWanted = false;
            ForceHideMenu();
        }
        /// <summary>
        /// Unlike RequestHide, this leaves the show flag unchanged.
        /// </summary>
        public void RequestAnimatedHide()
        {
            TryPlayHideAnimation();
        }

        private void TryLoadMenu(bool allowWaiter)
        {
            if (_menuInstance != null || _isAssetLoading)
            {
                return;
            }

            // The completion source is set before any early return, so failure paths that cancel
            // it always find one.
            _loadingCompletionSource = new TaskCompletionSource<T>();
            _isAssetLoading = true;

            if (_waiterDisplayMode != null)
            {
                if (allowWaiter)
                {
                    WaiterManager.Instance.RequestWaiter(this, _waiterDisplayMode);
                }
            }

            // A still-valid handle with a result means the asset is loaded but the instance is
            // gone. That result is reused synchronously instead of starting a new load.
            if (_adressableLoader.LoadingHandle.IsValid())
            {
                if (_adressableLoader.LoadingHandle.Result != null)
                {
                    IDrasarioLogger.LogError<CoreTags>("Asset Already loaded but menu instance is null. Maybe menu instance destroyed outside MenuLoader ?");
                    OnAssetLoaded(_adressableLoader.LoadingHandle.Result);
                    return;
                }
            }

            // If the load cannot start, the loading flag and waiter are rolled back so the next
            // request can try again.
            if (!_adressableLoader.TryLoadAsset())
            {
                _isAssetLoading = false;
                RemoveWaiterIfNeeded();
            }
        }

        /// <summary>
        /// Uses the constructor's parent, else the current game mode's root. This also assigns
        /// _menuInstance, which the caller overwrites with the return value.
        /// </summary>
        private T InstantiateMenu(GameObject prefab)
        {
            Transform parentTransform = _assetParentTranform != null ? _assetParentTranform : GetDefaultAssetParentTransform();
            if (parentTransform == null)
            {
                IDrasarioLogger.LogError<CoreTags>("Can't find parent to instantiate menu " + prefab.name);
                return default(T);
            }

            var instanceGameObject = UnityEngine.Object.Instantiate(prefab, parentTransform);

            _menuInstance = instanceGameObject.GetComponent<T>();

            if (_menuInstance == null)
            {
                IDrasarioLogger.LogError<CoreTags>(string.Format("Could not find the Component {0} in the instantiated prefab", typeof(T).Name));
                return default(T);
            }

            return _menuInstance;
        }

        /// <summary>
        /// Returns null when no GameModeManager exists or no game mode is current, which makes
        /// InstantiateMenu fail.
        /// </summary>
        protected virtual Transform GetDefaultAssetParentTransform()
        {
            if (!BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                return null;
            }

            return BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode?.GameObjectRoot;
        }

        /// <summary>
        /// The animated path runs only for menus implementing IAnimatedHideMenu that are currently
        /// enabled. Other menus hide immediately.
        /// </summary>
        private void TryPlayHideAnimation()
        {
            if (_menuInstance != null)
            {
                var animatedHideMenu = _menuInstance as IAnimatedHideMenu;
                if (animatedHideMenu != null && _menuInstance.Enabled)
                {
                    animatedHideMenu.StartHide();
                }
                else
                {
                    _menuInstance.Hide();
                }
            }
        }

        private void ForceHideMenu()
        {
            if (_menuInstance != null)
            {
                _menuInstance.Hide();
            }
        }

        private void RemoveWaiterIfNeeded()
        {
            if (_waiterDisplayMode != null)
            {
                WaiterManager.Instance.FreeWaiter(this);
            }
        }

        /// <summary>
        /// With allowLoadAgain true, only the asset is released and the loader is kept. With false,
        /// the loader is unhooked and disposed. Any pending load task is cancelled, the waiter is
        /// freed whenever WaiterManager exists, and MenuDestroyed fires only if an instance was
        /// actually destroyed.
        /// </summary>
        private void DestroyInstanceInternal(bool allowLoadAgain)
        {
            bool wasInstantiated = false;

            if (_menuInstance != null)
            {
                _menuInstance.MenuHidden -= OnMenuHidden;
                UnityEngine.Object.Destroy(_menuInstance.gameObject);
                _menuInstance = default(T);
                wasInstantiated = true;
            }

            if (_adressableLoader != null)
            {
                if (allowLoadAgain)
                {
                    _adressableLoader.ReleaseAsset();
                }
                else
                {
                    _adressableLoader.AssetLoaded -= OnAssetLoaded;
                    _adressableLoader.Dispose();
                    _adressableLoader = null;
                }
            }

            if (_loadingCompletionSource != null)
            {
                _loadingCompletionSource.TrySetCanceled();
                _loadingCompletionSource = null;
            }

            if (WaiterManager.HasInstance)
            {
                WaiterManager.Instance.FreeWaiter(this);
            }

            if (wasInstantiated)
            {
                _menuDestroyedEvent?.Invoke();
            }
        }
    }
}
