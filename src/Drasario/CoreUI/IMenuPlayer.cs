/*
 * Wraps a MenuLoader for one addressable menu and re-exposes its loading, visibility and memory
 * state, forwarding precache, destroy and hide requests to it. Each time the loader produces a
 * menu instance, the player subscribes to that menu's MenuHidden, relays it through its own
 * MenuHidden event, and then calls the subclass's PlayMenuIfNeeded so derived players decide
 * whether to show it. Delete unhooks both subscriptions and deletes and drops the loader. After
 * that, every forwarding method does nothing and every state property reads false.
 */
using System;
using Drasario.Common;
using Drasario.Core.UI;
using UnityEngine.AddressableAssets;

namespace Drasario.CoreUI
{
    public abstract class IMenuPlayer<T> : IDeletable
        where T : IMenu
    {
        private MenuLoader<T> _menuLoader;

        private Action _menuHiddenEvent;
        /// <summary>
        /// Removing before adding keeps each handler registered at most once, so a repeated
        /// subscription does not make it fire twice.
        /// </summary>
        public event Action MenuHidden
        {
            add
            {
                _menuHiddenEvent -= value;
                _menuHiddenEvent += value;
            }
            remove
            {
                _menuHiddenEvent -= value;
            }
        }

        protected MenuLoader<T> MenuLoader
        {
            get
            {
                return _menuLoader;
            }
        }

        public bool IsAssetLoading
        {
            get
            {
                return _menuLoader != null && _menuLoader.IsAssetLoading;
            }
        }

        /// <summary>
        /// Reads false while nothing is loaded, after the instance is destroyed, or after Delete,
        /// not just when the menu is disabled.
        /// </summary>
        public bool MenuEnabled
        {
            get
            {
                return _menuLoader != null && _menuLoader.MenuInstance != null && _menuLoader.MenuInstance.Enabled;
            }
        }

        public bool StayInMemory
        {
            get
            {
                return _menuLoader != null && _menuLoader.StayInMemory;
            }
            // Silently ignored once Delete has dropped the loader.
            set
            {
                if (_menuLoader != null)
                {
                    _menuLoader.StayInMemory = value;
                }
            }
        }

        public IMenuPlayer(AssetReference assetRef, IWaiterDisplayMode waiterDisplayMode = null)
        {
            _menuLoader = new MenuLoader<T>(assetRef, waiterDisplayMode);
            _menuLoader.MenuInstantiated += OnMenuInstanciated;
        }

        /// <summary>
        /// Runs for every instance the loader creates, so an instance reloaded after
        /// DestroyInstance gets its own subscription.
        /// </summary>
        private void OnMenuInstanciated(T menu)
        {
            menu.MenuHidden += OnMenuHidden;
            PlayMenuIfNeeded();
        }

        private void OnMenuHidden()
        {
            _menuHiddenEvent?.Invoke();
        }

        /// <summary>
        /// Called right after each instantiation, including precaches, so implementations must
        /// check whether showing is actually wanted.
        /// </summary>
        protected abstract void PlayMenuIfNeeded();

        /// <summary>
        /// The instance's handler is removed before the loader is deleted, because deleting the
        /// loader destroys that instance. A second call only clears the already empty event.
        /// </summary>
        public virtual void Delete()
        {
            if (_menuLoader != null)
            {
                if (_menuLoader.MenuInstance != null)
                {
                    _menuLoader.MenuInstance.MenuHidden -= OnMenuHidden;
                }

                _menuLoader.MenuInstantiated -= OnMenuInstanciated;
                _menuLoader.Delete();
                _menuLoader = null;
            }

            _menuHiddenEvent = null;
        }

        public void PrecacheAndKeepInMemory(bool allowWaiterDuringPrecache = false)
        {
            if (_menuLoader != null)
            {
                _menuLoader.PrecacheAndKeepInMemory(allowWaiterDuringPrecache);
            }
        }

        public void DestroyInstance()
        {
            if (_menuLoader != null)
            {
                _menuLoader.DestroyInstance();
            }
        }

        public void RequestHide()
        {
            if (_menuLoader != null)
            {
                _menuLoader.RequestHide();
            }
        }

        public void RequestAnimatedHide()
        {
            if (_menuLoader != null)
            {
                _menuLoader.RequestAnimatedHide();
            }
        }
    }
}
