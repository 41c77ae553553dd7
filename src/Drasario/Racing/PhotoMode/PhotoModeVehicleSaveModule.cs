/*
 * Saves and loads photo mode presets that include the vehicle. SaveCurrentState reads the camera
 * pose and environment name from the other photo mode modules. When a vehicle is loaded, it also
 * reads the vehicle's id, part and paint data, and local position and rotation, then hands the
 * preset to the base SaveData. LoadData decodes a JSON file into a single reused preset object,
 * raises the loaded event with it and returns it.
 */
using System.IO;
using Drasario.Game.PhotoMode;
using Drasario.Serialization;
using UnityEngine.Events;
using Drasario.Game;
using static Drasario.Game.GameTags;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.PhotoMode
{

    /// <summary>
    /// Serializable UnityEvent subclass so listeners receive the loaded vehicle preset.
    /// </summary>
    [System.Serializable]

    public class PhotoModeVehiclePresetDataLoaded : UnityEvent<PhotoModeVehiclePresetData>
    {
    }

    public class PhotoModeVehicleSaveModule : PhotoModeSaveModule
    {
        private PhotoModeVehiclePresetData _vehicleLoadedData;
        private PhotoModeVehiclePresetDataLoaded _photoModeVehiclePresetDataLoaded;

        public PhotoModeVehicleSaveModule(Drasario.Game.PhotoMode.PhotoMode photoMode, PhotoModeSaveModuleSettings saveModuleSettings) : base(photoMode, saveModuleSettings)
        {
            // One preset object is passed by ref to every decode and returned from each load, so
            // callers may hold the same object across loads.
            _vehicleLoadedData = new PhotoModeVehiclePresetData();
            _photoModeVehiclePresetDataLoaded = new PhotoModeVehiclePresetDataLoaded();
        }

        public PhotoModeVehiclePresetDataLoaded PhotoModeVehiclePresetDataLoaded { get => _photoModeVehiclePresetDataLoaded; }

        public override void SaveCurrentState(string presetFolder, string filePath)
        {
            PhotoModePresetData data = null;
            _photoMode.TryGetModuleOfType(out PhotoModeCameraModule pCam);
            _photoMode.TryGetModuleOfType(out PhotoModeEnvironmentLoaderModule pEnv);
            _photoMode.TryGetModuleOfType(out PhotoModeVehicleLoaderModule pVeh);

            // gathers required data in order to pass it to the saving instance function
            var camPosition = pCam.CameraPosition;
            var camRotation = pCam.CameraRotation;

            var environment = pEnv.CurrentEnvironment.Name;

            var vehicleActor = pVeh.CurrentVehicleActor;
            // With no vehicle loaded, the camera-only constructor is used, leaving an invalid id
            // and empty lists.
            if (vehicleActor != null)
            {
                var vehicleID = pVeh.CurrentVehicleId;

                var parts = vehicleActor.SaveData.PartsData;
                var paints = vehicleActor.SaveData.PaintsData;
                var vehiclePosition = vehicleActor.transform.localPosition;
                // Local values are stored because the vehicle may be parented to another
                // transform, such as the race player's vehicle.
                var vehicleRotation = vehicleActor.transform.localRotation.eulerAngles;

                data = new PhotoModeVehiclePresetData(camPosition, camRotation, environment, vehicleID, vehiclePosition, vehicleRotation, parts, paints);
            }
            else
            {
                data = new PhotoModeVehiclePresetData(camPosition, camRotation, environment);
            }

            // save data
            base.SaveData(presetFolder, filePath, data);
        }

        public override PhotoModePresetData LoadData(string filePath)
        {
            // check if the given file exist
            if (!File.Exists(filePath))
            {
                IDrasarioLogger.LogWarning<Drasario.Game.GameTags.PhotoMode>(GetType().Name, $"file {filePath} doesn't exist");
                // A missing file returns null and raises no event.
                return null;
            }

            // parse the data read
            if (!FastJsonDecoder.SerializeAll(File.ReadAllText(filePath), ref _vehicleLoadedData, "PhotoModeSaveData"))
            {
                // A failed decode only logs a warning; the event still fires, and the object is
                // returned with whatever it holds.
                IDrasarioLogger.LogWarning<Drasario.Game.GameTags.PhotoMode>(GetType().Name, "data not loaded");
            }

            // notify subscribers that data has been loaded
            _photoModeVehiclePresetDataLoaded.Invoke(_vehicleLoadedData);

            return _vehicleLoadedData;
        }
    }
}
