/*
 * Drives an AR marker for a part-opener trigger. It keeps the trigger assigned through
 * AssignTrigger and forwards target changes to an overlay element. When the button is clicked, it
 * checks the main camera against the trigger's handle and, if the camera is in range, passes the
 * press on to the trigger. AssignTrigger must run before IsCameraInTriggerARZone is called
 * directly, because that method reads the trigger without a null check; the click handler has its
 * own guard.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Vehicles.PartsOpener;
using Drasario.Game.Camera;
using Drasario.Game.UI.ARSystem;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public class PartOpenerTriggerAR : MonoBehaviour
    {
        [SerializeField] private RectTransform _rect;
        /// <summary>
        /// Largest allowed angle, in degrees as returned by Vector3.Angle, between the
        /// camera-to-handle vector and the trigger's forward direction.
        /// </summary>
        [SerializeField] private float _detectionAngle;
        [SerializeField] private ARIconFader _iconFader;
        
        private AROverlayElement _overlayElement;
        private PartOpenerTrigger _currentTrigger;

        private bool _isSelected;
        
        private List<Plane> _selectableZonePlanes;

        // Properties
        
        public PartOpenerTrigger CurrentTrigger => _currentTrigger;
        public ARIconFader IconFader => _iconFader;
        
        // Bind Methods
        
        void OnDestroy()
        {
            _overlayElement = null;
            _currentTrigger = null;
            _iconFader = null;
            if (_selectableZonePlanes != null)
            {
                _selectableZonePlanes.Clear();
                _selectableZonePlanes = null;
            }
        }
        
        // Public Methods
        
        public void SetOverlayElement(AROverlayElement overlayElement)
        {
            _overlayElement = overlayElement;
        }
        
        public RectTransform GetUI()
        {
            return _rect;
        }
        
        /// <summary>
        /// Does nothing until SetOverlayElement has supplied a non-null overlay element.
        /// </summary>
        public void SetNewTarget(Transform newTransform, Vector3 targetOffset)
        {
            if (_overlayElement != null)
            {
                _overlayElement.SetTarget(newTransform, targetOffset);
            }
        }

        public void AssignTrigger(PartOpenerTrigger newTrigger)
        {
            _currentTrigger = newTrigger;
        }

        /// <summary>
        /// Returns true only when the handle faces the camera and the camera lies inside the cone
        /// set by _detectionAngle.
        /// </summary>
        public bool IsCameraInTriggerARZone(UnityEngine.Camera currentCamera)
        {
            // Dot product is to check if the trigger is in front of the camera
            if (!_currentTrigger.IsFacingHandle(currentCamera.transform.forward))
            {
                _isSelected = false;
                return _isSelected;
            }
            
            // Check if it is inside the selectable zone
            Vector3 vectorCamTrigger = _currentTrigger.transform.TransformPoint(_currentTrigger.HandleOffset) - currentCamera.transform.position;
            // The forward axis is the world-space pull direction negated, so the cone opens the
            // opposite way to the pull.
            Vector3 triggerForward = -_currentTrigger.transform.TransformDirection(_currentTrigger.HandlePullDirection);

            // Example: with _detectionAngle at 30 and the camera-to-handle vector 40 degrees off
            // that axis, the camera is outside the zone and the method returns false.
            if (Vector3.Angle(vectorCamTrigger, triggerForward) > _detectionAngle)
            {
                return false;
            }
            
            return true;
        }
        
        [Preserve]
        public void OnPartOpenerButtonClicked()
        {
            // Without a trigger or a main camera there is nothing to test against, so the click is
            // ignored.
            if (_currentTrigger == null || !BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.HasInstance || (BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera == null))
            {
                return;
            }

            if (IsCameraInTriggerARZone(BaseSceneSingleton<CameraManager, SingletonNotAutoCreatable>.Instance.MainCamera))
            {
                // The trigger is sent a touch and then a release check, in that order, so a single
                // button press covers the whole handle interaction.
                _currentTrigger.HandleTouched(false);
                _currentTrigger.CheckForHandleReleased();
            }
        }
    }
}
