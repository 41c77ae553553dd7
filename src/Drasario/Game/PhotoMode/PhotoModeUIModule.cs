/*
 * Photo-mode module that starts loading the UI prefab through Addressables as soon as it is
 * constructed. When loading succeeds, it instantiates the prefab under the photo mode's UI root,
 * shows it with the environment list and announces the manager through PrefabInstantiated. Init
 * has to fetch the environments from the loader module before the load completes, otherwise
 * filling the dropdown fails on a null list. Dispose clears references and destroys the spawned UI
 * if there is one.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using System.Collections.Generic;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeUIModule : IPhotoModeModule
    {
        private AssetReference _assetRef;
        private Action<PhotoModeUIManager> _prefabInstantiatedEvent;

        private PhotoModeUIManager _photoModeUIManager;
        private List<PhotoModeEnvironment> _environments;

        #region PUBLIC METHODS

        public event Action<PhotoModeUIManager> PrefabInstantiated
        {
            add
            {
                // Removing first keeps a handler from being registered twice, so adding the same
                // delegate again leaves a single copy.
                _prefabInstantiatedEvent -= value;
                _prefabInstantiatedEvent += value;
            }
            remove
            {
                _prefabInstantiatedEvent -= value;
            }
        }

        public PhotoModeUIManager PhotoModeUIManager => _photoModeUIManager;

        #endregion

        #region PRIVATE METHODS

        public PhotoModeUIModule(PhotoMode photoMode, AssetReference assetRef)
                : base(photoMode)
        {
            _assetRef = assetRef;
            // Loading starts in the constructor; when it completes relative to Init depends on
            // Addressables.
            Addressables.LoadAssetAsync<GameObject>(_assetRef).Completed += OnObjectLoadDone;
        }

        public override void Init()
        {
            // Reads the environment list from the loader module of the same photo mode.
            _photoMode.TryGetModuleOfType<PhotoModeEnvironmentLoaderModule>(out var environmentLoaderModule);
            _environments = environmentLoaderModule.Environments;
        }

        public override void Dispose()
        {
            // A null _photoMode makes a load that completes later skip instantiation.
            _photoMode = null;
            _environments = null;
            _prefabInstantiatedEvent = null;
            // The manager is still null if Dispose runs before the prefab has finished loading.
            if (_photoModeUIManager != null)
            {
                UnityEngine.Object.Destroy(_photoModeUIManager.gameObject);
            }
            _photoModeUIManager = null;
        }

        private void SetUIManager(GameObject uiInstance)
        {
            _photoModeUIManager = uiInstance.GetComponent<PhotoModeUIManager>();

            // Shows the menu and turns on its root before filling the dropdown with the cached
            // environments.
            _photoModeUIManager.Show();
            _photoModeUIManager.RootPhotoModeUI.gameObject.SetActive(true);
            _photoModeUIManager.DisplayEnvironemntsDropdown(_environments);

            // Raised once per successful load; handlers added later miss it but can read
            // PhotoModeUIManager.
            _prefabInstantiatedEvent?.Invoke(_photoModeUIManager);
        }

        private void OnObjectLoadDone(AsyncOperationHandle<GameObject> operationHandle)
        {
            operationHandle.Completed -= OnObjectLoadDone;
            // If the load fails, or the module was disposed before it finished, no UI is built and
            // PrefabInstantiated never fires.
            if (operationHandle.Status == AsyncOperationStatus.Succeeded && _photoMode != null)
            {
                // Instantiated as a child of the photo mode's UI root.
                GameObject photoModeUIManager = UnityEngine.Object.Instantiate(operationHandle.Result, _photoMode.UIRoot);

                SetUIManager(photoModeUIManager);
            }
        }

        #endregion

    }
}
