/*
 * Loads the vehicle UI prefab through Addressables as soon as it is constructed, instantiates it
 * under the photo mode UI root, shows its PhotoModeUIVehicleManager and announces it through
 * PrefabInstantiated. Init separately subscribes to the general UI module to keep its
 * PhotoModeUIManager. The event fires once, on load completion, with no replay, so a handler added
 * later must read PhotoModeUIVehicleManager instead. The load may finish before or after Init.
 */
using System;
using Drasario.Game.PhotoMode;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.PhotoMode
{
    using PhotoMode = Drasario.Game.PhotoMode.PhotoMode;

    public class PhotoModeUIVehicleModule : IPhotoModeModule
    {
        private AssetReference _assetRef = null;

        private Action<PhotoModeUIVehicleManager> _prefabInstantiatedEvent = null;
        private PhotoModeUIVehicleManager _photoModeUIVehicleManager = null;
        private PhotoModeUIManager _photoModeUIManager = null;

        public PhotoModeUIVehicleManager PhotoModeUIVehicleManager => _photoModeUIVehicleManager;

        /// <summary>
        /// Removing before adding keeps any one handler registered at most once, even if it
        /// subscribes twice.
        /// </summary>
        public event Action<PhotoModeUIVehicleManager> PrefabInstantiated
        {
            add
            {
                _prefabInstantiatedEvent -= value;
                _prefabInstantiatedEvent += value;
            }

            remove {
                _prefabInstantiatedEvent -= value;
            }
        }

        public PhotoModeUIVehicleModule(PhotoMode photoMode, AssetReference assetRef) : base(photoMode)
        {
            _assetRef = assetRef;
            // The load begins in the constructor, before Init or any subscriber exists.
            Addressables.LoadAssetAsync<GameObject>(_assetRef).Completed += OnObjectLoadDone;
        }

        public override void Init()
        {
            base.Init();
            _photoMode.TryGetModuleOfType(out PhotoModeUIModule photoModeUIModule);
            photoModeUIModule.PrefabInstantiated += OnUIManagerPrefabLoaded;
        }

        public override void Dispose()
        {
            _assetRef = null;
            _prefabInstantiatedEvent = null;
            _photoModeUIVehicleManager = null;
            _photoModeUIManager = null;
        }

        private void SetUIVehicleManager(GameObject uiInstance)
        {
            _photoModeUIVehicleManager = uiInstance.GetComponent<PhotoModeUIVehicleManager>();
            _photoModeUIVehicleManager.Show();

            _prefabInstantiatedEvent?.Invoke(_photoModeUIVehicleManager);
        }

        private void OnObjectLoadDone(AsyncOperationHandle<GameObject> operationHandle)
        {
            operationHandle.Completed -= OnObjectLoadDone;
            // On a failed load nothing is instantiated, PrefabInstantiated never fires and
            // PhotoModeUIVehicleManager stays null.
            if (operationHandle.Status == AsyncOperationStatus.Succeeded)
            {
                GameObject photoModeUIVehicleInstance = GameObject.Instantiate(operationHandle.Result, _photoMode.UIRoot);
                SetUIVehicleManager(photoModeUIVehicleInstance);
            }
        }

        /////////////////////////////////
        // PhotoModeUIManager delegate //
        /////////////////////////////////
        private void OnUIManagerPrefabLoaded(PhotoModeUIManager uiManager)
        {
            _photoModeUIManager = uiManager;
        }
    }
}
