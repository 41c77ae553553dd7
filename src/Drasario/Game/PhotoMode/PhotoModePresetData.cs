/*
 * Holds a photo mode preset's camera position, rotation and environment name, and hands each one
 * to a shared serializer under a fixed key. The first two constructors set the environment name to
 * empty rather than null, and the position and rotation start at zero. A matching UnityEvent
 * passes a loaded preset to its listeners.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Game.PhotoMode
{
    [Serializable]
    public class PhotoModePresetData : ISerializable
    {
        private string _environmentName;
        private Vector3 _cameraPosition = Vector3.zero;
        private Vector3 _cameraRotation = Vector3.zero;

        public Vector3 CameraPosition
        {
            get => _cameraPosition;
            set => _cameraPosition = value;
        }

        public Vector3 CameraRotation
        {
            get => _cameraRotation;
            set => _cameraRotation = value;
        }

        public string EnvironmentName
        {
            get => _environmentName;
            set => _environmentName = value;
        }

        public PhotoModePresetData()
        {
            _cameraPosition = Vector3.zero;
            _cameraRotation = Vector3.zero;
            _environmentName = string.Empty;
        }

        public PhotoModePresetData(Vector3 camPosition, Vector3 camRotation) 
        {
            _cameraPosition = camPosition;
            _cameraRotation = camRotation;
            _environmentName = string.Empty;
        }

        public PhotoModePresetData(Vector3 camPosition, Vector3 camRotation, string environment)
        {
            _cameraPosition = camPosition;
            _cameraRotation = camRotation;
            _environmentName = environment;
        }

        /// <summary>
        /// Passing the fields by ref lets this one method serve whichever direction the serializer
        /// runs. Renaming a key would stop values saved under the old key from matching.
        /// </summary>
        public virtual void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _cameraPosition, "camPos");
            serializer.Serialize(ref _cameraRotation, "camRot");
            serializer.Serialize(ref _environmentName, "environment");
        }
    }

    [Serializable]
    public class PhotoModePresetDataLoaded : UnityEvent<PhotoModePresetData>
    { }
}
