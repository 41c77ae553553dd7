/*
 * Loads the photo camera prefab through Addressables as soon as the module is built, spawns it
 * under the photo mode's spawn transform and puts it in the configured default pose. Init
 * subscribes to the save module's preset event and to the UI module's prefab event. Once the UI
 * manager arrives, its transparent-mode event switches the main camera between rendering a single
 * layer on white and its saved culling mask. Preset loading, mode switches and the camera
 * properties all use the controller, so they depend on the load having finished. Dispose unhooks
 * these events and destroys the spawned camera object.
 */
using System;
using Cinemachine;
using Drasario.Game.Camera;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Game.PhotoMode
{
    /// <summary>
    /// Loads the photo camera prefab and applies defaults, saved presets and transparent mode to
    /// it.
    /// </summary>
    public class PhotoModeCameraModule : IPhotoModeModule
    {
        /// <summary>
        /// Used by the load started in the constructor and cleared in Dispose.
        /// </summary>
        private AssetReference _assetRef;
        /// <summary>
        /// Backing delegate for PrefabInstantiated, raised once when a load succeeds.
        /// </summary>
        private Action<PhotoModeCameraController> _prefabInstantiatedEvent;
        
        private PhotoModeSaveModule _photoModeSaveModule;
        private PhotoModeUIModule _uiModule;

        private PhotoModeCameraController _cameraController;
        private PhotoModeScreenshotTaker _screenshotTaker;
        private PhotoModeUIManager _photoModeUIManager;
        private UnityEngine.Camera _mainCamera;
        
        /// <summary>
        /// Default pose copied from the settings and applied to the spawned camera; the rotation is
        /// turned from Euler angles into a quaternion in the constructor.
        /// </summary>
        private Vector3 _defaultCameraPosition = Vector3.zero;
        private Quaternion _defaultCameraRotation = Quaternion.identity;
        private Vector3 _defaultTargetPointPosition = Vector3.zero;
        private CameraClearFlags _cameraFlags = CameraClearFlags.Skybox;
        /// <summary>
        /// Culling mask captured when the camera spawns and put back when transparent mode ends.
        /// </summary>
        private int _cameraCullingMask;
        
        public event Action<PhotoModeCameraController> PrefabInstantiated
        {
            // Removing before adding keeps one handler from being subscribed twice.
            add { _prefabInstantiatedEvent -= value; _prefabInstantiatedEvent += value; }
            remove { _prefabInstantiatedEvent -= value; }
        }
        
        public UnityEngine.Camera MainCamera => _mainCamera;
        public PhotoModeCameraController CameraController => _cameraController;
        public PhotoModeScreenshotTaker PhotoModeScreenshotTaker => _screenshotTaker;
        /// <summary>
        /// Valid only after the prefab has loaded, because the controller is null before then; the
        /// value is relative to the spawn transform.
        /// </summary>
        public Vector3 CameraPosition => _cameraController.transform.localPosition;
        /// <summary>
        /// Read back through eulerAngles, so each angle lands in the 0 to 360 range; a rotation of
        /// -10 degrees reads as 350.
        /// </summary>
        public Vector3 CameraRotation => _cameraController.transform.localRotation.eulerAngles;
        
        public PhotoModeCameraModule(PhotoMode photoMode, AssetReference assetRef, PhotoModeCameraModuleSettings cameraSettings)
            : base(photoMode)
        {
            _assetRef = assetRef;
            _defaultCameraPosition = cameraSettings.DefaultCameraPosition;
            _defaultCameraRotation = Quaternion.Euler(cameraSettings.DefaultCameraRotation);
            _defaultTargetPointPosition = cameraSettings.DefaultTargetPointPosition;
            
            // Loading starts at construction and finishes later; the controller is null until it
            // finishes.
            Addressables.LoadAssetAsync<GameObject>(_assetRef).Completed += OnObjectLoadDone;
        }

        public override void Init()
        {
            // These lookups need the save and UI modules registered, which happens before Init.
            _photoMode.TryGetModuleOfType(out _photoModeSaveModule);
            _photoMode.TryGetModuleOfType(out _uiModule);
            
            // The UI prefab may load later; the handler keeps the manager and hooks its
            // transparent-mode event.
            _uiModule.PrefabInstantiated += OnUIManagerPrefabLoaded;
            _photoModeSaveModule.PhotoModePresetDataLoaded.AddListener(OnDataLoaded);
        }

        public override void Dispose()
        {
            // The guard skips unhooking when no save module was found.
            if (_photoModeSaveModule != null && _photoModeSaveModule.PhotoModePresetDataLoaded != null)
            {
                _photoModeSaveModule.PhotoModePresetDataLoaded.RemoveListener(OnDataLoaded);
            }
            _uiModule.PrefabInstantiated -= OnUIManagerPrefabLoaded;
            // The UI manager exists only once its prefab has loaded, hence the null-conditional
            // call.
            _photoModeUIManager?.SwitchTransparentModeEvent.RemoveListener(OnSwitchTransparentMode);

            _assetRef = null;
            _photoModeSaveModule = null;
            _uiModule = null;
            _photoMode = null;
            _screenshotTaker = null;
            _photoModeUIManager = null;
            _mainCamera = null;
            
            // Destroys the spawned instance only if a load produced one.
            if (_cameraController != null && _cameraController.gameObject != null)
            {
                UnityEngine.Object.Destroy(_cameraController.gameObject);
            }
            _cameraController = null;
        }

        private void SetCameraController(GameObject cameraInstance)
        {
            _cameraController = cameraInstance.GetComponent<PhotoModeCameraController>();
            // Position and rotation are set in world space, while the target point offset is local
            // to its parent.
            _cameraController.transform.position = _defaultCameraPosition;
            _cameraController.transform.rotation = _defaultCameraRotation;
            _cameraController.TargetPoint.localPosition = _defaultTargetPointPosition;
            _screenshotTaker = _cameraController.ScreenshotTaker;
            // The camera and screenshot taker are cached here so that transparent-mode switching
            // can reach them.
            _mainCamera = _cameraController.MainCamera;

            // Kept so leaving transparent mode can restore what the camera culled.
            _cameraCullingMask = _mainCamera.cullingMask;

            // Listeners get the controller only after its defaults are applied.
            _prefabInstantiatedEvent?.Invoke(_cameraController);
        }
        
        /// <summary>
        /// Puts the target back at its default local offset after orbital moves have shifted it.
        /// </summary>
        public void ResetTargetPointPosition()
        {
            _cameraController.TargetPoint.localPosition = _defaultTargetPointPosition;
        }

        /// <summary>
        /// Activates the virtual camera and deactivates the free-look one, then turns off orbital
        /// mode so the controller applies free rotation and translation each frame.
        /// </summary>
        public void SwitchToFreeMovement()
        {
            CinemachineVirtualCamera virtualCam = _cameraController.VirtualCamera;
            _cameraController.FreeLookCamera.gameObject.SetActive(false);
            virtualCam.gameObject.SetActive(true);
            _cameraController.IsOrbitalMode = false;
        }

        /// <summary>
        /// The reverse switch: the free-look camera becomes active and the controller moves only
        /// the target point.
        /// </summary>
        public void SwitchToOrbitalMovement()
        {
            CinemachineVirtualCamera virtualCam = _cameraController.VirtualCamera;
            CinemachineFreeLook freeLookCam = _cameraController.FreeLookCamera;
            virtualCam.gameObject.SetActive(false);
            freeLookCam.gameObject.SetActive(true);
            _cameraController.IsOrbitalMode = true;
        }
        
        private void OnObjectLoadDone(AsyncOperationHandle<GameObject> operationHandle)
        {
            // Completed fires once per handle, so this removal only tidies up.
            operationHandle.Completed -= OnObjectLoadDone;

            if (operationHandle.Status == AsyncOperationStatus.Succeeded)
            {
                // Nothing is spawned when loading fails, and the controller stays null.
                GameObject gameObject = UnityEngine.Object.Instantiate(operationHandle.Result, _photoMode.GameObjectSpawnTransform);
                SetCameraController(gameObject);
            }
        }

        private void OnDataLoaded(PhotoModePresetData data)
        {
            // Runs each time the save module raises its preset event and applies only the position
            // and rotation.
            _cameraController.transform.localPosition = data.CameraPosition;
            // A preset overrides the default pose, in local space under the spawn transform.
            _cameraController.transform.localRotation = Quaternion.Euler(data.CameraRotation);
        }

        private void OnUIManagerPrefabLoaded(PhotoModeUIManager uiManager)
        {
            _photoModeUIManager = uiManager;
            _photoModeUIManager.SwitchTransparentModeEvent.AddListener(OnSwitchTransparentMode);
        }
        
        private void OnSwitchTransparentMode(bool isTransparentMode, int transparentLayer)
        {
            // In transparent mode the mask keeps one bit; layer 8 gives 1 << 8 = 256, so every
            // other layer is culled.
            if (isTransparentMode)
            {
                // Only the transparent layer renders, on a plain white clear, so the screenshot
                // can cut out the background.
                _mainCamera.cullingMask = 1 << transparentLayer;
                _mainCamera.clearFlags = CameraClearFlags.SolidColor;
                _mainCamera.backgroundColor = Color.white;
                _screenshotTaker.TransparentScreenshot = true;
            }
            else
            {
                // Restores the mask captured when the camera spawned.
                _mainCamera.cullingMask = _cameraCullingMask;
                // Restores the clear flags to Skybox, not to the camera's original value.
                _mainCamera.clearFlags = _cameraFlags;
                _screenshotTaker.TransparentScreenshot = false;
            }
        }
    }
}
