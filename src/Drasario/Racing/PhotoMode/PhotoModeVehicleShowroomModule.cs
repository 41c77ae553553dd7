/*
 * Finds a scene object named Showroom at Init, hides it in CleanShowroom and shows it again on
 * Dispose. CleanShowroom also spawns the default environment and vehicle, and shows the photo mode
 * UI and vehicle UI with visual aids hidden. When no Showroom object was found, both CleanShowroom
 * and Dispose do nothing.
 */
using Drasario.Game.PhotoMode;
using UnityEngine;

namespace Drasario.Racing.PhotoMode
{
    public class PhotoModeVehicleShowroomModule : IPhotoModeModule
    {
        private GameObject _showroomObject;

        public PhotoModeVehicleShowroomModule(Drasario.Game.PhotoMode.PhotoMode photoMode) : base(photoMode)
        {
        }

        public override void Init()
        {
            _showroomObject = GameObject.Find("Showroom");
        }

        public override void Dispose()
        {
            if (_showroomObject == null)
                return;

            _showroomObject.SetActive(true);
        }

        public void CleanShowroom()
        {
            if (_showroomObject == null)
                return;

            // These module lookups are not checked, so all four modules must be registered.
            _photoMode.TryGetModuleOfType(out PhotoModeEnvironmentLoaderModule photoModeEnvironmentLoaderModule);
            _photoMode.TryGetModuleOfType(out PhotoModeVehicleLoaderModule photoModeVehicleLoaderModule);
            _photoMode.TryGetModuleOfType(out PhotoModeUIModule photoModeUIModule);
            _photoMode.TryGetModuleOfType(out PhotoModeUIVehicleModule photoModeUIVehicleModule);

            _showroomObject.SetActive(false);

            photoModeEnvironmentLoaderModule.SpawnDefaultEnvironment();
            photoModeVehicleLoaderModule.LoadDefaultVehicle();

            PhotoModeUIManager uiManager = photoModeUIModule.PhotoModeUIManager;
            uiManager.Show();
            uiManager.VisualAidUI.Hide();

            photoModeUIVehicleModule.PhotoModeUIVehicleManager.Show();
        }
    }
}
