using System;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    /// <summary>
    /// How the camera management module sets up its cameras. The defaults create the fullscreen
    /// camera at pre-start, keep cameras already in a frame, and let the fullscreen camera go
    /// with the game mode.
    /// </summary>
    [Serializable]
    public class CameraManagementGameModeModuleParameters
    {
        [SerializeField] private bool _createFullscreenCameraOnPrestart = true;
        [SerializeField] private bool _overwriteExisting = false;
        [SerializeField] private bool _isFullscreenCameraPersistant = false;

        public bool CreateFullscreenCameraOnPrestart => _createFullscreenCameraOnPrestart;
        public bool OverwriteExisting => _overwriteExisting;
        public bool IsFullscreenCameraPersistant => _isFullscreenCameraPersistant;
    }
}
