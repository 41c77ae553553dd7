/*
 * Saves and loads photo mode presets as JSON files. SaveCurrentState reads the camera module's
 * position and rotation into a new preset and passes it to SaveData, which creates the folder and
 * file if needed and then overwrites the text. LoadData decodes a file into the module's stored
 * preset instance, raises the loaded event and returns that instance. PresetFolder builds the
 * folder path from the persistent data path and the configured folder name.
 */
using Drasario.Common;
using Drasario.Serialization;
using System.IO;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeSaveModule : IPhotoModeModule
    {
        /// <summary>
        /// Root key under which presets are written and read; saving and loading must use the same
        /// key.
        /// </summary>
        protected const string JSON_KEY = "PhotoModeSaveData";
        protected const string PRESET_SAVE_FILE_EXTENTION = ".json";

        private string _folderName = string.Empty;
        private PhotoModePresetData _loadedData;
        private PhotoModePresetDataLoaded _photoModePresetDataLoaded;

        public PhotoModeSaveModule(PhotoMode photoMode, PhotoModeSaveModuleSettings saveModuleSettings) : base(photoMode) 
        {
            _folderName = saveModuleSettings.FolderName;

            _loadedData = new PhotoModePresetData();
            _photoModePresetDataLoaded = new PhotoModePresetDataLoaded();
        }

        public PhotoModePresetDataLoaded PhotoModePresetDataLoaded => _photoModePresetDataLoaded;

        /// <summary>
        /// Clears the event, stored preset and photo mode, so LoadData and SaveCurrentState must
        /// not be called after this.
        /// </summary>
        public override void Dispose()
        {
            _photoModePresetDataLoaded = null;
            _loadedData = null;
            _photoMode = null;
        }

        public virtual PhotoModePresetData LoadData(string filePath)
        {
            // check if the file exist and skip if not
            if (!File.Exists(filePath))
            {
                IDrasarioLogger.LogWarning<GameTags.PhotoMode>($"file {filePath} doesn't exist");
                // Returns null without raising the loaded event, so callers must check for null.
                return null;
            }

            string externalData = File.ReadAllText(filePath);


            // If decoding fails, only a warning is logged; the event still fires and the preset is
            // returned with whatever it holds.
            bool hasLoaded = FastJsonDecoder.SerializeAll(externalData, ref _loadedData, JSON_KEY);
            if (!hasLoaded)
            {
                IDrasarioLogger.LogWarning<GameTags.PhotoMode>("data not loaded");
            }

            _photoModePresetDataLoaded.Invoke(_loadedData);

            return _loadedData;
        }

        public void SaveData(string folderPath, string filePath, PhotoModePresetData dataToSave)
        {
            string data = null;
            bool hasSerializedProperly = JsonEncoder.SerializeAll(true, ref dataToSave, JSON_KEY, out data);

            // When encoding fails, nothing is written and the caller is not told.
            if (hasSerializedProperly)
            {
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                if (!File.Exists(filePath))
                {
                    // File.Create returns an open stream, and closing it releases the handle
                    // before WriteAllText opens the file again.
                    File.Create(filePath).Close();
                }

                File.WriteAllText(filePath, data);
            }
        }

        public string PresetFolder()
        {
            // Plain concatenation with no separator, so the folder name needs its own leading
            // slash. For example, a path ending in "Data" plus "/Presets" gives "Data/Presets".
            string fullPath = $"{Application.persistentDataPath + _folderName}";
            return fullPath;
        }
        public virtual void SaveCurrentState(string presetFolder, string filePath)
        {
            _photoMode.TryGetModuleOfType<PhotoModeCameraModule>(out PhotoModeCameraModule cameraModule);

            Vector3 camPos = cameraModule.CameraPosition;
            Vector3 camRot = cameraModule.CameraRotation;

            // The two-argument constructor leaves the environment name empty in the saved preset.
            PhotoModePresetData presetData = new PhotoModePresetData(camPos, camRot);

            SaveData(presetFolder, filePath, presetData);
        }
    }
}
