/*
 * Keeps a list of free-roam cameras and shows one of them at a time. Initialize moves each camera
 * to its configured start position and gives it its confinement collider. SwitchToCameraAtIndex
 * and SwitchToNextCamera store the new index, activate only the matching camera's GameObject and
 * deactivate the rest, then raise CameraSwitched with the camera now current. The stored index is
 * the only state these methods share, and CurrentFreeRoamCamera reads through it.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using System.Collections.Generic;
    using Drasario.Racing.Racer;
    using UnityEngine;

    #region CameraHandler

    /// <summary>
    /// Per-camera settings entered in the inspector; CameraHandler reads the camera, its
    /// confinement collider and its starting position from here.
    /// </summary>
    [Serializable]
    public sealed class CameraFreeRoamParameters
    {
        #region Exposed Properties

        public ClubCamera CameraFreeRoam => _cameraFreeRoam;
        public Collider CameraConfinment => _cameraConfinment;
        public MeshCollider AimCollider => _aimCollider;

        public Vector3 StartingWorldPosition => _startingWorldPosition;

        #endregion

        #region Protected fields

        [SerializeField] private ClubCamera _cameraFreeRoam;
        [SerializeField] private Collider _cameraConfinment;
        [SerializeField] private MeshCollider _aimCollider;
        [SerializeField] private Vector3 _startingWorldPosition = Vector3.zero;

        #endregion Protected fields
    }

    public sealed class CameraHandler : MonoBehaviour
    {
        #region Exposed Properties

        /// <summary>
        /// Before any switch the index is 0, so this is the first entry; with an empty list the
        /// List indexer throws.
        /// </summary>
        public ClubCamera CurrentFreeRoamCamera => _cameraParameters[_currentCameraIndex].CameraFreeRoam;

        #endregion

        #region Exposed Methods

        public void Initialize()
        {
            foreach (CameraFreeRoamParameters cameraParametersToInitialize in _cameraParameters)
            {
                cameraParametersToInitialize.CameraFreeRoam.transform.position = cameraParametersToInitialize.StartingWorldPosition;
                cameraParametersToInitialize.CameraFreeRoam.SetConfinmentCollider(cameraParametersToInitialize.CameraConfinment);
            }
        }

        /// <summary>
        /// The index must lie within the list: any other value deactivates every camera, and
        /// reading CurrentFreeRoamCamera for the event then throws.
        /// </summary>
        public void SwitchToCameraAtIndex(int wantedCameraIndex)
        {
            _currentCameraIndex = wantedCameraIndex;

            int camerasCount = _cameraParameters.Count;
            for (int i = 0; i < camerasCount; i++)
            {
                bool isWantedCamera = i == wantedCameraIndex;
                _cameraParameters[i].CameraFreeRoam.gameObject.SetActive(isWantedCamera);
            }

            _cameraSwitchedEvent?.Invoke(CurrentFreeRoamCamera);
        }

        /// <summary>
        /// Wraps around to the first camera. With 3 cameras and index 2, the index becomes 3, which
        /// is reset to 0. Returns the new index.
        /// </summary>
        public int SwitchToNextCamera()
        {
            _currentCameraIndex++;
            int camerasCount = _cameraParameters.Count;

            if (_currentCameraIndex >= camerasCount)
            {
                _currentCameraIndex = 0;
            }

            for (int i = 0; i < camerasCount; i++)
            {
                bool isWantedCamera = i == _currentCameraIndex;
                _cameraParameters[i].CameraFreeRoam.gameObject.SetActive(isWantedCamera);
            }

            _cameraSwitchedEvent?.Invoke(CurrentFreeRoamCamera);
            return _currentCameraIndex;
        }

        #endregion

        #region Events

        public event Action<ClubCamera> CameraSwitched
        {
            add
            {
                // Removing the handler before adding it keeps each handler subscribed at most
                // once, so subscribing twice still gives a single call per switch.
                _cameraSwitchedEvent -= value;
                _cameraSwitchedEvent += value;
            }
            remove
            {
                _cameraSwitchedEvent -= value;
            }
        }

        #endregion Events

        #region Protected fields

        /// <summary>
        /// List order defines the indices used by both switch methods.
        /// </summary>
        [SerializeField] private List<CameraFreeRoamParameters> _cameraParameters;

        // Fields
        private int _currentCameraIndex;

        // Events
        private Action<ClubCamera> _cameraSwitchedEvent;

        #endregion Protected fields
    }

    #endregion CameraHandler
}
