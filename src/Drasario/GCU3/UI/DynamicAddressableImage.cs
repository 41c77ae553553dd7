using System;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Loads a sprite through Addressables on request. A newer request always replaces an older
    /// one.
    /// </summary>
    public sealed class DynamicAddressableImage : MonoBehaviour
    {
        #region Serialized properties

        [SerializeField] private Image _image;
        
        [SerializeField] private UnityEvent _onSpriteStartFirstLoad = new UnityEvent();
        [SerializeField] private UnityEvent _onSpriteStartLoad = new UnityEvent();
        [SerializeField] private UnityEvent _onSpriteLoaded = new UnityEvent();
        
        #endregion
        
        #region Public properties

        /// <summary>
        /// Image component to display the sprite.
        /// </summary>
        public Image Image => _image;
        
        /// <summary>
        /// Unity event triggered when the sprite is fully loaded.
        /// </summary>
        public UnityEvent OnSpriteLoaded => _onSpriteLoaded;

        /// <summary>
        /// Represent the current loaded asset address.
        /// </summary>
        public string CurrentAssetId
        {
            get
            {
                if (_addressableLoader != null)
                {
                    return _addressableLoader.AssetAddress;
                }
                // Empty while no loader exists, that is, before the first successful load or after
                // an unload.
                return string.Empty;
            }
        }
        
        #endregion

        #region Private properties
        
        private AddressableLoader<Sprite> _addressableLoader;
        
        private bool _isFirstLoad = true;
        private bool _isSpriteLoading;
        
        /// <summary>
        /// Refresh loading, stop any async loading to replace it by the last one asked.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #endregion
        
        #region Public methods

        /// <summary>
        /// Load the sprite with the addressable id. Override any old sprite loaded or actually loading.
        /// </summary>
        public async Task<bool> LoadSprite(string assetId)
        {
            // Only the empty string is rejected; a null id passes this check.
            if (assetId == string.Empty)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"{GetType().Name}", "Can't load sprite if asset is empty !");
                return false;
            }
            
            // Cancelling marks the earlier request as stale. Its load still finishes, but its
            // result is thrown away.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();

            return await CancellableLoadSprite(assetId, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// Unload the current sprite to free memory. It's no destroying the object.
        /// </summary>
        public void UnloadSprite()
        {
            _cancellationTokenSource?.Cancel();
            // The sprite is cleared before the loader is disposed, so the image never points at a
            // released asset.
            _isSpriteLoading = false;
            
            if (_image != null)
            {
                // In case instance is disable dynamically.
                _image.sprite = null;
            }

            _addressableLoader?.Dispose();
            _addressableLoader = null;
        }

        public bool IsSpriteLoaded()
        {
            if (_addressableLoader != null)
            {
                if (_addressableLoader.LoadingHandle.IsValid())
                {
                    // True only once the handle has produced a sprite.
                    return _addressableLoader.LoadingHandle.Result != null;
                }
            }

            return false;
        }

        public bool IsSpriteLoading()
        {
            return _isSpriteLoading;
        }

        #endregion

        #region Private methods

        private async Task<bool> CancellableLoadSprite(string assetId, CancellationToken token)
        {
            /*
             * We don't have to handle the null case, because unloading an addressable loader when null doesn't break
             * the code and do anything.
             * We check if the assetId is already loaded and do not reload the asset.
             * Not unloading it will keep the currently displayed asset visible while the new one is loading.
             */
            if (_addressableLoader != null)
            {
                // Asking again for the same address returns at once without reloading.
                if (_addressableLoader.AssetAddress == assetId)
                {
                    _isSpriteLoading = false;
                    return true;
                }
            }

            _isSpriteLoading = true;
            var tempAddressableLoader = new AddressableLoader<Sprite>(assetId);
            // The first-load event fires on the first load only; every later load fires the
            // start-load event instead.
            if (_isFirstLoad)
            {
                _isFirstLoad = false;
                _onSpriteStartFirstLoad?.Invoke();
            }
            else
            {
                _onSpriteStartLoad?.Invoke();
            }
            tempAddressableLoader.TryLoadAsset();
            var loadedSprite = await tempAddressableLoader.LoadingHandle.Task;
            // A request replaced while its load was pending frees its own loader and leaves the
            // current sprite in place.
            if (token.IsCancellationRequested)
            {
                tempAddressableLoader.Dispose();
                return false;
            }
            
            // Can be other addressables loaders currently loading, because when cancelling, we do not stop them.
            _addressableLoader?.Dispose();
            _addressableLoader = null;

            _addressableLoader = tempAddressableLoader;
            _image.sprite = loadedSprite;

            _isSpriteLoading = false;
            _onSpriteLoaded?.Invoke();
            return true;
        }

        #endregion
        
        #region MonoBehaviour

        private void OnDestroy()
        {
            UnloadSprite();
        }

        #endregion
    }
}
