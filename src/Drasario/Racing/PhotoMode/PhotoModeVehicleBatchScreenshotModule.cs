/*
 * Automates hi-res screenshots in two batches: one shot per unfiltered vehicle model, and one per
 * installable part for a chosen slot. Init finds the UI vehicle, camera and loader modules and
 * subscribes to the first two's PrefabInstantiated; once each prefab arrives, its handler wires a
 * batch trigger. The screenshot taker's BatchScreenshotEvent starts the model batch, the
 * customization UI's BatchPartsScreenshot the part batch. Both coroutines use the UI manager and
 * the camera controller, so they need both prefabs loaded.
 */
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game;
using Drasario.Game.PhotoMode;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Racing.PhotoMode
{
    using PhotoMode = Drasario.Game.PhotoMode.PhotoMode;

    public class PhotoModeVehicleBatchScreenshotModule : IPhotoModeModule
    {
        private PhotoModeUIVehicleModule _uiVehicleModule;
        private PhotoModeCameraModule _cameraModule;
        private PhotoModeVehicleLoaderModule _vehicleLoaderModule;

        private PhotoModeUIVehicleManager _photoModeUIVehicleManager;
        private PhotoModeCameraController _cameraController;
        private PhotoModeScreenshotTaker _screenshotTaker;

        public PhotoModeVehicleBatchScreenshotModule(PhotoMode photoMode) : base(photoMode)
        {
        }

        /// <summary>
        /// Assumes all three modules are already registered, because the lookup results are used
        /// without checks.
        /// </summary>
        public override void Init()
        {
            _photoMode.TryGetModuleOfType(out _uiVehicleModule);
            _photoMode.TryGetModuleOfType(out _cameraModule);
            _photoMode.TryGetModuleOfType(out _vehicleLoaderModule);
            _uiVehicleModule.PrefabInstantiated += OnUIVehicleManagerPrefabLoaded;
            _cameraModule.PrefabInstantiated += OnCameraControllerPrefabLoaded;
        }

        public override void Dispose()
        {
            _uiVehicleModule.PrefabInstantiated -= OnUIVehicleManagerPrefabLoaded;
            _cameraModule.PrefabInstantiated -= OnCameraControllerPrefabLoaded;
            _uiVehicleModule = null;
            _cameraModule = null;
            _vehicleLoaderModule = null;
            _photoModeUIVehicleManager = null;
            _cameraController = null;
            _screenshotTaker = null;
        }

        ////////////////////////////
        // Screenshot coroutines //
        //////////////////////////
        private IEnumerator BatchScreenshot()
        {
            List<VehicleModel> vehicleModels = _photoModeUIVehicleManager.PhotoModeVehiclePickUI.UnfilteredModels;

            _photoMode.TryGetModuleOfType(out PhotoModeVehicleLoaderModule vehicleLoaderModule);
            foreach (VehicleModel model in vehicleModels)
            {
                vehicleLoaderModule.SwitchVehicle(model);
                // Await for the vehicle to be loaded
                yield return new WaitForSecondsRealtime(1f);

                string shortname = "_model-" + model.Name;
                _cameraController.ScreenshotTaker.TakeHiResScreenShot(shortname);
                // Waits until the end of the frame before switching to the next model.
                yield return new WaitForEndOfFrame();
            }
        }

        /// <summary>
        /// Disables every row's batch button so another part batch can't start over this one; they
        /// come back only after the last part is captured.
        /// </summary>
        private IEnumerator PartsBatchScreenshot(List<VehiclePart> installableParts)
        {
            // Freeze button
            List<PhotoModeCustomizationUIPartItem> instanciatedPartItem = _photoModeUIVehicleManager.PhotoModeCustomizationUI.InstanciatedPartItems;
            foreach(PhotoModeCustomizationUIPartItem partItem in instanciatedPartItem)
            {
                partItem.BatchButton.interactable = false;
            }

            foreach (VehiclePart part in installableParts)
            {
                // Waits for the part switch itself to finish before capturing, so parts A and B
                // yield shots named "_part-A" then "_part-B".
                yield return _vehicleLoaderModule.SwitchVehiclePart(part).AsCoroutine();

                string shortname = "_part-" + part.Name;
                _cameraController.ScreenshotTaker.TakeHiResScreenShot(shortname);
                yield return new WaitForEndOfFrame();
            }

            // Unfreeze button
            foreach (PhotoModeCustomizationUIPartItem partItem in instanciatedPartItem)
            {
                partItem.BatchButton.interactable = true;
            }
        }

        /////////////////////////////////////////////////////
        // PhotoModeUIVehicleManager and CameraController //
        ///////////////////////////////////////////////////
        private void OnUIVehicleManagerPrefabLoaded(PhotoModeUIVehicleManager uiVehicleManager)
        {
            _photoModeUIVehicleManager = uiVehicleManager;

            // Registers the listener the batch coroutine relies on; PrefabInstantiated only fires
            // once per loaded prefab.
            _photoModeUIVehicleManager.PhotoModeCustomizationUI.BatchPartsScreenshot.AddListener(OnPartsBatchScreenshotInvoked);
        }

        private void OnCameraControllerPrefabLoaded(PhotoModeCameraController cameraController)
        {
            _cameraController = cameraController;
            _screenshotTaker = _cameraController.ScreenshotTaker;

            // The model batch can only start after the camera controller prefab has arrived.
            _screenshotTaker.BatchScreenshotEvent.AddListener(OnBatchScreenshotInvoked);
        }

        private void OnBatchScreenshotInvoked()
        {
            // The module is created with new and isn't on a GameObject, so its coroutines run
            // through CoroutineManager.
            CoroutineManager.Start(BatchScreenshot());
        }

        private void OnPartsBatchScreenshotInvoked(List<VehiclePart> installableParts)
        {
            CoroutineManager.Start(PartsBatchScreenshot(installableParts));
        }
    }
}
