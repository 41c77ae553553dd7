/*
 * Binds a Cinemachine virtual camera to one target car and keeps its look-at point on that car.
 * Initialize sets Follow to a named child of the car or to its root, creates or reuses a look-at
 * object parented to the car, makes it the camera's LookAt, and then initialises each vehicle
 * camera extension on this GameObject. After that, SetLookAtPos (called for example by the yaw
 * extension) and UpdateTransform move the look-at object through the shared _lookAtPos value.
 * Initialize must run before either of them, since both dereference LookAt. UpdateTransform also
 * drives the optional rear view hotspot.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Racing.Camera;
using static Drasario.Racing.RacingTags;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    /// <summary>
    /// Per-car setup for one virtual camera: it sets the follow target, creates a look-at object
    /// under the car, and initialises its vehicle extensions.
    /// </summary>
    [RequireComponent(typeof(CinemachineVirtualCameraBase))]
    public sealed class VehicleCinemachineHotspot : MonoBehaviour
    {
        [SerializeField]
        string _followTransformName = string.Empty;
        /// <summary>
        /// The look-at object is parented to the car with identity local rotation, so this offset
        /// is measured along the car's own axes; the yaw extension rotates this start value rather
        /// than the current one.
        /// </summary>
        [SerializeField, Tooltip("From the vehicle's origin.")]
        Vector3 _startLocalLookAtOffset = Vector3.zero;
        [SerializeField]
        bool _isInteriorHotspot = false;
        [SerializeField]
        bool _isRearHotspot = false;
        /// <summary>
        /// This hotspot gets no UpdateTransform call of its own here; it is updated through this
        /// hotspot's UpdateTransform.
        /// </summary>
        [SerializeField]
        VehicleCinemachineHotspot _rearViewHotspot = null;

        /// <summary>
        /// Holds the look-at local position; Initialize resets it to the start offset, and
        /// SetLookAtPos replaces it.
        /// </summary>
        Vector3 _lookAtPos = Vector3.zero;
        CinemachineVirtualCameraBase _virtualCameraBase;
        CinemachineExtension[] _cinemachineExtensions = null;
        GameObject _lookAtGameObject;
        public Vector3 StartLocalLookAtOffset => _startLocalLookAtOffset;
        public Vector3 LookAtPos => _lookAtPos;
        public CinemachineVirtualCameraBase VirtualCinemachineCamera => _virtualCameraBase;
        public bool IsInteriorHotspot => _isInteriorHotspot;
        public bool IsRearHotspot => _isRearHotspot;
        public bool HasRearViewHotspot => _rearViewHotspot != null;
        public VehicleCinemachineHotspot RearViewHotspot => _rearViewHotspot;

        void OnDestroy()
        {
            // The look-at object is a child of the car, not of this hotspot, so it has to be
            // destroyed explicitly or it would stay on the car.
            if(_lookAtGameObject != null)
            {
                Destroy(_lookAtGameObject);
                _lookAtGameObject = null;
            }
            _virtualCameraBase = null;
            if (_cinemachineExtensions != null)
            {
                System.Array.Clear(_cinemachineExtensions, 0, _cinemachineExtensions.Length);
                _cinemachineExtensions = null;
            }
        }

        public void SetLookAtPos(Vector3 localPosition)
        {
            _lookAtPos = localPosition;
            // Requires Initialize to have run first, because LookAt must already point at the
            // created object.
            _virtualCameraBase.LookAt.localPosition = _lookAtPos;
        }

        public void Initialize(IRacingCamera racingCamera)
        {
            // Re-initialising discards any position set earlier through SetLookAtPos.
            _lookAtPos = _startLocalLookAtOffset;
            _virtualCameraBase = GetComponent<CinemachineVirtualCameraBase>();
            Transform targetTransform = racingCamera.TargetVehicleActor.transform;
            Transform wantedFollowTransform = FindWantedFollowTransform(targetTransform);
            _virtualCameraBase.Follow = wantedFollowTransform;
            // The look-at object is reused on repeated Initialize calls and reparented to the new
            // target car.
            if(_lookAtGameObject == null)
            {
                _lookAtGameObject = new GameObject("LookAt_" + targetTransform.name + "_" + gameObject.name);
            }
            _lookAtGameObject.transform.SetParent(targetTransform);
            _lookAtGameObject.transform.localPosition = _lookAtPos;
            _lookAtGameObject.transform.localRotation = Quaternion.identity;
            SetupLookAt(targetTransform, _lookAtGameObject.transform);

            // Initialize all cinemachine extensions.
            _cinemachineExtensions = GetComponents<CinemachineExtension>();
            foreach (var cinemachineExtension in _cinemachineExtensions)
            {
                if (cinemachineExtension is IVehicleCameraCinemachineExtension vehicleCameraCinemachineExtension)
                {
                    vehicleCameraCinemachineExtension.Initialize();
                }
            }
        }

        public void Activate()
        {
            // Toggling the whole GameObject makes the extensions' OnEnable run again; the yaw
            // extension uses this to snap its offset on the next update.
            gameObject.SetActive(true);
        }

        public void Deactivate()
        {
            gameObject.SetActive(false);
        }

        private void SetupLookAt(Transform targetTransform, Transform lookAt)
        {
            _virtualCameraBase.LookAt = lookAt.transform;
        }

        public void UpdateTransform(float deltaTime)
        {
            // Re-applies the stored position each update, and updates the rear view hotspot along
            // with this one.
            _virtualCameraBase.LookAt.localPosition = _lookAtPos;
            if(HasRearViewHotspot)
            {
                _rearViewHotspot.UpdateTransform(deltaTime);
            }
        }
        /// <summary>
        /// Falls back to the car root, with a warning, when the named child is not found.
        /// </summary>
        private Transform FindWantedFollowTransform(Transform targetTransform)
        {
            // No wanted follow transform.
            if (string.IsNullOrEmpty(_followTransformName))
            {
                return targetTransform;
            }
            Transform followTransform = targetTransform.FindChildRecursively(_followTransformName);
            if (followTransform != null)
            {
                return followTransform;
            }
            else
            {
                IDrasarioLogger.LogWarning<RacingTags.CinemachineCamera>($"{name} wants to follow the transform {_followTransformName}, but it couldn't be foud under {targetTransform}.", null);
                return targetTransform;
            }
        }
    }
}
