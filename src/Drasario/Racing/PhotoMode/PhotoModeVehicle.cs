/*
 * Registers the vehicle-specific photo mode modules on Awake: it builds six modules against
 * PhotoMode.Current and hands them over in one AddModules call. PhotoMode.Current must already
 * exist when this Awake runs. The two settings assets supply the vehicle loader settings and the
 * UI prefab reference.
 */
using System.Collections.Generic;
using Drasario.Game.PhotoMode;
using UnityEngine;

namespace Drasario.Racing.PhotoMode
{
    using PhotoMode = Drasario.Game.PhotoMode.PhotoMode;

    public class PhotoModeVehicle : MonoBehaviour
    {
        [SerializeField] private PhotoModeVehicleLoaderModuleSettings _vehicleLoaderModuleSettings;
        [SerializeField] private PhotoModeUIModuleSettings _vehicleUIModuleSettings;
        private PhotoMode _photoMode = null;

        private void Awake()
        {
            _photoMode = PhotoMode.Current;
            
           List<IPhotoModeModule> photoModeModules = new List<IPhotoModeModule>();

            // Constructing this module immediately starts loading the vehicle UI prefab.
            PhotoModeUIVehicleModule uiVehicleModule = new PhotoModeUIVehicleModule(_photoMode, _vehicleUIModuleSettings.PhotoModeUIPrefabAsset);
            PhotoModeVehicleLoaderModule photoModeVehicleLoaderModule = new PhotoModeVehicleLoaderModule(_photoMode, _vehicleLoaderModuleSettings);
            PhotoModeVehicleBatchScreenshotModule photoModeVehicleBatchScreenshotModule = new PhotoModeVehicleBatchScreenshotModule(_photoMode);
            PhotoModeVehicleRacingModule photoModeVehicleRacingModule = new PhotoModeVehicleRacingModule(_photoMode);
            // Save settings come from the PhotoMode itself, not from this component.
            PhotoModeVehicleSaveModule photoModeVehicleSaveModule = new PhotoModeVehicleSaveModule(_photoMode, _photoMode.PhotoModeSaveModuleSettings);
            PhotoModeVehicleShowroomModule photoModeVehicleShowroomModule = new PhotoModeVehicleShowroomModule(_photoMode);
           
            // The batch screenshot module's Init looks up the UI vehicle, camera and loader
            // modules by type, so those must be registered with the same PhotoMode by then;
            // sending them all in one call keeps them together.
            photoModeModules.Add(uiVehicleModule);
            photoModeModules.Add(photoModeVehicleLoaderModule);
            photoModeModules.Add(photoModeVehicleBatchScreenshotModule);
            photoModeModules.Add(photoModeVehicleRacingModule);
            photoModeModules.Add(photoModeVehicleSaveModule);
            photoModeModules.Add(photoModeVehicleShowroomModule);
            
            _photoMode.AddModules(photoModeModules);
        }
    }
}
