/*
 * TrackCamera exposes a 0 to 1 range. TrackCameraRig is a camera module that joins a CameraManager
 * frame and switches that frame's Cinemachine brain on or off as it is enabled or disabled.
 * OnValidate turns ClearShot on or off from a flag. AddNewCamera names, places, parents and lists
 * the virtual cameras that TrackCameraRigTool clones.
 */
using System.Collections.Generic;
using Cinemachine;
using UnityEngine;
using Drasario.Game.Camera;
using Drasario.Core;
using Drasario.Common;

namespace Drasario.Racing.Game
{
    public class TrackCamera : MonoBehaviour
    {
        public Vector2 TrackRange
        {
            get { return _trackRange; }
        }

        [Header("This is shunted for now, make sure useClearShot is enabled on the Camera Rig")]
        [SerializeField, MinMax(0f, 1f)]
        private Vector2 _trackRange = new Vector2(0f, 1f);
    }

    public sealed class TrackCameraRig : ICameraModule
    {
        [SerializeField] private Transform _cameraRoot;

        [SerializeField] private bool _useClearshot = true;
        [Header("ClearShot")]
        [SerializeField] public CinemachineClearShot _clearShot;
        [Header("Cameras")]
        [SerializeField] private List<CinemachineVirtualCamera> _virtualCameras;
        [Header("Editor")]
        [SerializeField] private Transform _targetTransform;

        private CameraManagerFrame _frame;

        /// <summary>
        /// Without a CameraManager instance, _frame stays null. The module is then never added, and
        /// Enable/Disable run only their base behavior.
        /// </summary>
        public override void RegisterCameraModule(string frameTag = "Main Frame", bool createIfNew = false)
        {
            if (CameraManager.HasInstance)
            {
                _frame = CameraManager.Instance.GetFrame(frameTag, createIfNew);
                _frame.TryAddCameraModule(this);
            }
        }

        public override void UnregisterCameraModule()
        {
            // The _frame check makes unregistering before any successful registration do nothing.
            if (CameraManager.HasInstance && _frame != null)
            {
                _frame.TryRemoveCameraModule(this);
            }
        }

        public override void EnableModule()
        {
            base.EnableModule();
            if (_frame != null)
            {
                _frame.EnableCinemachineBrain();
            }
        }

        public override void DisableModule()
        {
            base.DisableModule();
            if (_frame != null)
            {
                _frame.DisableCinemachineBrain();
            }
        }

        public void OnValidate()
        {
            // The two conditions are exclusive, so each validation either enables or disables
            // ClearShot, never both.
            if (_useClearshot)
            {
                EnableClearShot();
            }
            if (!_useClearshot)
            {
                DisableClearShot();
            }
        }

        public void AddNewCamera(CinemachineVirtualCamera vCamera, Vector3 position)
        {
            // When no root is set, the rig's own transform becomes the root, and it is kept for
            // later calls.
            if (_cameraRoot == null)
            {
                Drasario.Common.Logger.LogWarning(GetType().Name, "Camera root undefined, please define root and clean camera parenting");
                _cameraRoot = this.transform;
            }
            // The name comes from the list count plus one: with three cameras already listed, the
            // new one is named "TVCam_4".
            vCamera.name = "TVCam_" + (_virtualCameras.Count + 1);
            vCamera.transform.position = position;
            // Setting Transform.parent keeps the world position, so the position given is treated
            // as a world position.
            vCamera.transform.parent = _cameraRoot.transform;
            _virtualCameras.Add(vCamera);
        }
        
        public void SetTarget(Transform transform)
        {
            _targetTransform = transform;
            // LookAt is set right away whether ClearShot is enabled or not.
            _clearShot.LookAt = _targetTransform;
        }

        public void EnableClearShot()
        {
            // Only the switch from disabled to enabled reassigns LookAt; a target change while
            // enabled goes through SetTarget.
            if( !_clearShot.enabled)
            {
                _clearShot.enabled = true;
                _clearShot.LookAt  = _targetTransform;
            }
        }
        public void DisableClearShot()
        {
            if (_clearShot.enabled)
            {
                _clearShot.enabled = false;
            }
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless DEBUG_TRACK_CAMERA is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_TRACK_CAMERA")]
        protected void Log( string message)
        {
            Drasario.Common.Logger.Log(this.GetType().Name, "Disable Clearshot");
        }
    }
}
