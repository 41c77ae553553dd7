/*
 * Base behaviour for close-ups that move the camera onto whichever item is selected on a docked
 * vehicle. When a close-up starts, it records the close-up camera's height and asks the subclass
 * to bind one virtual camera per item into CorrectCameras, keyed by id. Subclasses call
 * SetFocusedCamera to switch between a bound camera and the free close-up camera. When the main
 * frame finishes a blend, the close-up camera is moved to line up with the focused camera.
 */
using System.Collections.Generic;

using Drasario.Common;

using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;

using Drasario.Game.Camera;

using Drasario.Racing.Actor.VehicleActor;

using Cinemachine;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [UseVisualElements]
    public abstract class ISelectedItemFocusingBehaviour : ICloseUpBehavior
    {
        protected abstract Drasario.Racing.Actor.VehicleActor.VehicleActor DockedActor { get; }

        protected abstract void SetupCameras(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor);

        protected Dictionary<UniqueId, CinemachineVirtualCamera> CorrectCameras => _correctCameras;

        protected override void OnDestroy()
        {
            if (_correctCameras != null)
            {
                _correctCameras.Clear();
                _correctCameras = null;
            }

            if (CameraManager.HasInstance)
            {
                // Removes the subscription made in Start, and is skipped when the camera manager
                // no longer exists.
                CameraManager.Instance.GetMainFrame().CameraBlendingFinishedEvent -= OnCameraTravelFinished;
            }

            _focusedCamera = null;
            _runtimeCamera = null;

            base.OnDestroy();
        }

        protected virtual void Start()
        {
            _runtimeCamera = CameraManager.Instance.GetMainFrame().Camera;

            CameraManager.Instance.GetMainFrame().CameraBlendingFinishedEvent += OnCameraTravelFinished;
        }
        
        protected override void OnCloseUpStart()
        {
            base.OnCloseUpStart();

            // The height is captured on the first close-up and reused afterwards, and a stored
            // height of exactly 0 counts as not yet captured.
            if (_startingCamAltitude == 0)
            {
                _startingCamAltitude = CameraCloseUp.transform.position.y;
            }
            
            // Cameras are rebound only when a vehicle is docked, and otherwise CorrectCameras
            // keeps its earlier entries.
            if(DockedActor != null)
            {
                SetupCameras(DockedActor);
            }
        }

        protected override void OnCloseUpEnd(bool forceClose)
        {
            DisableAllCameras();
        }

        protected virtual void DisableAllCameras()
        {
            if (_focusedCamera != null)
            {
                _focusedCamera.gameObject.SetActive(false);
                _focusedCamera.enabled = false;
                _focusedCamera = null;
            }

            CameraCloseUp?.gameObject.SetActive(false);
        }

        protected void SetFocusedCamera(CinemachineVirtualCamera cinemachineVirtualCamera)
        {
            if (CameraCloseUp == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>("Try to SetFocusedCamera with no current CameraCloseUp");
                return;
            }

            // Selecting the camera that is already focused changes nothing, so repeated selection
            // events toggle no objects.
            if (_focusedCamera == cinemachineVirtualCamera)
                return;

            if (_focusedCamera != null)
            {
                _focusedCamera.gameObject.SetActive(false);
                _focusedCamera.enabled = false;
            }

            // The free camera is hidden first and shown again only when null is passed, so exactly
            // one of the two cameras ends up active.
            CameraCloseUp.gameObject.SetActive(false);

            _focusedCamera = cinemachineVirtualCamera;

            if (_focusedCamera != null)
            {
                _focusedCamera.gameObject.SetActive(true);
                _focusedCamera.enabled = true;
            }
            else
            {
                CameraCloseUp.gameObject.SetActive(true);
            }
        }

        private void OnCameraTravelFinished()
        {
            if(_focusedCamera != null)
            {
                // Example: a focused camera at (4, 2, 0), a target at (0, 1, 0) and MinDistance 3
                // give (4, 1, 0) normalized times 3, about (2.91, 0.73, 0), which puts the camera
                // near (2.91, 1.73, 0) before its height is replaced.
                var dir = _focusedCamera.transform.position - CameraCloseUp.TargetPosition;

                dir = dir.normalized * CameraCloseUp.MinDistance;

                var camPos = CameraCloseUp.TargetPosition + dir;

                camPos.y = _startingCamAltitude;
                CameraCloseUp.transform.position = camPos;

                // Pitch is reset to the middle of its range, so a range of 10 to 50 gives 30.
                CameraCloseUp.CurrentPitch = (CameraCloseUp.MinPitch + CameraCloseUp.MaxPitch) / 2;
            }
        }

        private UnityEngine.Camera _runtimeCamera;
        private CinemachineVirtualCamera _focusedCamera;
        private float _startingCamAltitude;

        private Dictionary<UniqueId, CinemachineVirtualCamera> _correctCameras = new Dictionary<UniqueId, CinemachineVirtualCamera>();
    }
}
