/*
 * Wraps one Addressables load of a single asset of type T behind an address string. The
 * constructors or ChangeAssetAddress set the address, and TryLoadAsset starts the load once and
 * stores its handle. The handle's Completed callback forwards the result to AssetLoaded
 * subscribers, while GetLoadedAsset reads the result only after a successful finish. ReleaseAsset
 * or Dispose gives the handle back to Addressables and resets it to default, so a later
 * TryLoadAsset can start a fresh load; every method checks that stored handle through IsValid.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Core.AddressablesHelpers
{
    /// <summary>
    /// Simple loader over for asset over the Addressables API.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class AddressableLoader<T> : IDisposable where T : UnityEngine.Object
    {
        //-------------------------
        // Members
        //-------------------------
        private AsyncOperationHandle<T> _loadingHandle;
        /// <summary>
        /// Backing delegate for AssetLoaded; Dispose sets it to null, which drops every subscriber
        /// at once.
        /// </summary>
        private Action<T> _assetLoadedEvent;
        private string _assetAddress = string.Empty;
        public string AssetAddress => _assetAddress;
        public AsyncOperationHandle<T> LoadingHandle => _loadingHandle;

        //------------------------
        // Events
        //------------------------
        public event Action<T> AssetLoaded
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice, so
                // subscribing the same method again still gives one call per load.
                _assetLoadedEvent -= value;
                _assetLoadedEvent += value;
            }
            remove
            {
                _assetLoadedEvent -= value;
            }

        }

        //-------------------------
        // Constructors
        //-------------------------
        public AddressableLoader(string assetId)
        {
            _assetAddress = assetId;
        }

        public AddressableLoader(AssetReference assetReference)
        {
            // A RuntimeKey that is not a string leaves the address null.
            _assetAddress = assetReference.RuntimeKey as string;
        }

        public AddressableLoader(object runtimeKey)
        {
            _assetAddress = runtimeKey as string;
        }

        //------------------------
        // Implementation
        //------------------------
        private void OnLoadCompleted(AsyncOperationHandle<T> obj)
        {
            // The handle is checked because ReleaseAsset resets the field to default; when it is
            // valid, the callback is unhooked once it has fired.
            if (_loadingHandle.IsValid())
            {
                _loadingHandle.Completed -= OnLoadCompleted;
            }
            // Subscribers are called whatever the handle's status, so a failed load still raises
            // AssetLoaded.
            _assetLoadedEvent?.Invoke(obj.Result);
        }
        public bool TryLoadAsset()
        {
            // A valid handle means a load is already running or done, so repeated calls reuse it
            // instead of loading again; the return value tells whether a handle now exists.
            if (!_loadingHandle.IsValid())
            {
                _loadingHandle = Addressables.LoadAssetAsync<T>(_assetAddress);
                _loadingHandle.Completed += OnLoadCompleted;
            }
            return _loadingHandle.IsValid();
        }
        public T GetLoadedAsset()
        {
            // Returns null before any load, while loading and after a failure, because Result is
            // only read once the handle has finished with Succeeded.
            if (_loadingHandle.IsValid() && _loadingHandle.IsDone && _loadingHandle.Status == AsyncOperationStatus.Succeeded)
            {
                return _loadingHandle.Result;
            }
            return null;
        }
        public void ReleaseAsset()
        {
            if (_loadingHandle.IsValid())
            {
                // The callback is removed before Release so the released handle can no longer
                // raise AssetLoaded, and the field is reset to default so IsValid turns false and
                // TryLoadAsset can load again.
                _loadingHandle.Completed -= OnLoadCompleted;
                Addressables.Release(_loadingHandle);                
                _loadingHandle = default(AsyncOperationHandle<T>);
            }
        }

        public void ChangeAssetReference(AssetReference assetReference)
        {
            ChangeAssetAddress(assetReference.RuntimeKey as string);
        }

        public void ChangeAssetAddress(string newAssetAddress)
        {
            // Only a real change of address releases the current handle; setting the same address
            // keeps an existing load.
            if(newAssetAddress != _assetAddress)
            {
                ReleaseAsset();
            }
            _assetAddress = newAssetAddress;
        }

        public void Dispose()
        {
            // Subscribers are dropped before the release so nothing is notified while the loader
            // shuts down.
            _assetLoadedEvent = null;
            ReleaseAsset();
        }
    }

}
