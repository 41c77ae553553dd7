/*
 * Drives the interior view head camera and the left and right AR door prompts of a vehicle.
 * Initialize finds the PartOpener triggers for the doors named in the parameters, and SetupAR
 * binds the two AR prompts to the side transforms. While Activate is in effect, Update fades each
 * prompt in when its door is closed and out otherwise. IsCameraInTriggerARZone reports whether an
 * eligible prompt sees the camera. ActivateInteriorView resets the head rotation, and mouse or
 * gamepad deltas then turn the camera within the configured limits.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicles.PartsOpener;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class VehicleInteriorViewAccessor : MonoBehaviour
    {
        [SerializeField]
        private CinemachineVirtualCamera _cinemachineVirtualCamera = null;

        [SerializeField]
        private Transform _leftTransform = null;
        [SerializeField]
        private Transform _rightTransform = null;

        [SerializeField]
        private float _detectionAngle = 15f;

        /// <summary>
        /// x limits yaw and y limits pitch, in degrees either side of zero; the default allows ±90
        /// yaw and ±45 pitch.
        /// </summary>
        [SerializeField]
        private Vector2 _maximumRotationAngle = new Vector2(90.0f, 45.0f);
        /// <summary>
        /// Multiplied component by component with the raw delta, so x scales yaw input and y scales
        /// pitch input.
        /// </summary>
        [SerializeField]
        private Vector2 _mouseCameraRotationSpeed = Vector2.one;
        [SerializeField]
        private Vector2 _gamepadCameraRotationSpeed = Vector2.one;

        private bool _isActive = false;

        /// <summary>
        /// Local Euler angles in degrees: x is pitch, y is yaw, and z stays zero.
        /// </summary>
        private Vector3 _currentHeadRotation = Vector3.zero;

        private VehicleInteriorViewActorModuleParameters _parameters = null;

        private VehicleInteriorViewTriggerAR _leftVehicleInteriorViewTriggerAR = null;
        private VehicleInteriorViewTriggerAR _rightVehicleInteriorViewTriggerAR = null;

        private VehicleActor _vehicleActor;

        /// <summary>
        /// These stay null when the vehicle has no PartOpener, the linker has no entry for it, or
        /// no door trigger matches. In that case Update never fades that prompt, and
        /// IsCameraInTriggerARZone treats the door as closed.
        /// </summary>
        private PartOpenerTrigger _leftDoorPartOpenerTrigger = null;
        private PartOpenerTrigger _rightDoorPartOpenerTrigger = null;

        private void OnDestroy()
        {
            _parameters = null;
            _vehicleActor = null;
            _leftDoorPartOpenerTrigger = null;
            _rightDoorPartOpenerTrigger = null;
            _leftVehicleInteriorViewTriggerAR = null;
            _rightVehicleInteriorViewTriggerAR = null;
        }

        private void Update()
        {
            if (_isActive == false)
            {
                return;
            }

            // A side is faded only after SetupAR gave it a prompt, while that prompt is active and
            // enabled, and once its door trigger was found.
            if (_leftVehicleInteriorViewTriggerAR != null && _leftVehicleInteriorViewTriggerAR.isActiveAndEnabled 
                && _leftDoorPartOpenerTrigger != null)
            {
                // Fading is requested every frame; any door state other than Closed hides the
                // prompt.
                if (_leftDoorPartOpenerTrigger.PartState == PartState.Closed)
                {
                    _leftVehicleInteriorViewTriggerAR.ARIconFader.FadeIn();
                }
                else if (_leftDoorPartOpenerTrigger.PartState != PartState.Closed)
                {
                    _leftVehicleInteriorViewTriggerAR.ARIconFader.FadeOut();
                }
            }

            if (_rightVehicleInteriorViewTriggerAR != null && _rightVehicleInteriorViewTriggerAR.isActiveAndEnabled 
                && _rightDoorPartOpenerTrigger != null)
            {
                if (_rightDoorPartOpenerTrigger.PartState == PartState.Closed)
                {
                    _rightVehicleInteriorViewTriggerAR.ARIconFader.FadeIn();
                }
                else if (_rightDoorPartOpenerTrigger.PartState != PartState.Closed)
                {
                    _rightVehicleInteriorViewTriggerAR.ARIconFader.FadeOut();
                }
            }
        }

        /// <summary>
        /// Stores the actor and parameters, then returns early, leaving both door triggers null, if
        /// the actor has no PartOpener or the linker has no parameters for the model's UniqueId.
        /// </summary>
        public void Initialize(VehicleActor vehicleActor, VehicleInteriorViewActorModuleParameters parameters)
        {
            _vehicleActor = vehicleActor;
            _parameters = parameters;

            var partOpener = vehicleActor.GetComponent<PartOpener>();
            if (partOpener == null)
            {
                return;
            }

            // Initialized here if needed before its Triggers are searched below.
            if (partOpener.IsInitialized == false)
            {
                partOpener.Initialize();
            }

            var linker = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetScriptableObject<GCU3PartOpenerCarLinker>();
            // The bool result is ignored; the null check below decides whether to go on.
            linker.TryGetCarPartOpenerFromId(_vehicleActor.VehicleModel.UniqueId, out CarPartOpenerParameters carPartOpenerParameters);
            if (carPartOpenerParameters == null)
            {
                return;
            }

            // The settings map the door name to a part transform name. The trigger whose command
            // moves the transform of that name, found by a recursive child search, becomes the
            // door trigger.
            if (carPartOpenerParameters.TryGetSettingsForTransformName(_parameters.LeftDoorTransformName, out PartOpenerSettings leftDoorPartOpenerSettings))
            {
                var transf = _vehicleActor.transform.FindChildRecursively(leftDoorPartOpenerSettings.PartTransformName);
                foreach(var trigger in partOpener.Triggers)
                {
                    if (trigger.PartOpenerCommand.PartTransform == transf)
                    {
                        _leftDoorPartOpenerTrigger = trigger;
                        break;
                    }
                }
            }

            if (carPartOpenerParameters.TryGetSettingsForTransformName(_parameters.RightDoorTransformName, out PartOpenerSettings rightDoorPartOpenerSettings))
            {
                var transf = _vehicleActor.transform.FindChildRecursively(rightDoorPartOpenerSettings.PartTransformName);
                foreach (var trigger in partOpener.Triggers)
                {
                    if (trigger.PartOpenerCommand.PartTransform == transf)
                    {
                        _rightDoorPartOpenerTrigger = trigger;
                        break;
                    }
                }
            }
        }

        public void Activate()
        {
            _isActive = true;
        }

        public void Deactivate()
        {
            _isActive = false;
        }

        /// <summary>
        /// Both arguments are dereferenced before they are stored, so neither may be null; until
        /// this runs, Update and IsCameraInTriggerARZone ignore both sides.
        /// </summary>
        public void SetupAR(VehicleInteriorViewTriggerAR leftVehicleInteriorViewTriggerAR,
            VehicleInteriorViewTriggerAR rightVehicleInteriorViewTriggerAR)
        {
            leftVehicleInteriorViewTriggerAR.SetNewTarget(_leftTransform, Vector3.zero, Vector3.left);
            rightVehicleInteriorViewTriggerAR.SetNewTarget(_rightTransform, Vector3.zero, Vector3.right);

            _leftVehicleInteriorViewTriggerAR = leftVehicleInteriorViewTriggerAR;
            _rightVehicleInteriorViewTriggerAR = rightVehicleInteriorViewTriggerAR;
        }

        /// <summary>
        /// Left is checked before right, and the first hit returns true. A side counts only if its
        /// prompt is set and its door is closed or has no trigger, so an open door's prompt never
        /// reports the camera.
        /// </summary>
        public bool IsCameraInTriggerARZone()
        {
            if (_leftVehicleInteriorViewTriggerAR != null)
            {
                if (_leftDoorPartOpenerTrigger == null || _leftDoorPartOpenerTrigger.PartState == PartState.Closed)
                {
                    if (_leftVehicleInteriorViewTriggerAR.IsCameraInTriggerARZone())
                    {
                        return true;
                    }
                }
            }

            if (_rightVehicleInteriorViewTriggerAR != null)
            {
                if (_rightDoorPartOpenerTrigger == null || _rightDoorPartOpenerTrigger.PartState == PartState.Closed)
                {
                    if (_rightVehicleInteriorViewTriggerAR.IsCameraInTriggerARZone())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The head rotation is reset before the camera is enabled, so each entry starts at zero
        /// local rotation instead of where the last session left off.
        /// </summary>
        public void ActivateInteriorView()
        {
            _currentHeadRotation = Vector3.zero;
            _cinemachineVirtualCamera.transform.localEulerAngles = _currentHeadRotation;
            _cinemachineVirtualCamera.gameObject.SetActive(true);
        }

        public void DeactivateInteriorView()
        {
            // The stored head rotation is kept here, but the next ActivateInteriorView clears it.
            _cinemachineVirtualCamera.gameObject.SetActive(false);
        }

        public void MoveInteriorViewCameraWithMouse(Vector2 delta)
        {
            Vector2 input = delta * _mouseCameraRotationSpeed;
            MoveInteriorViewCamera(input);
        }

        public void MoveInteriorViewCameraWithGamepad(Vector2 delta)
        {
            Vector2 input = delta * _gamepadCameraRotationSpeed;
            MoveInteriorViewCamera(input);
        }

        /// <summary>
        /// Horizontal input turns yaw and vertical input turns pitch, each clamped to its limit;
        /// for example, yaw 85 plus input x 10 with the default limit of 90 gives 90, not 95.
        /// </summary>
        private void MoveInteriorViewCamera(Vector2 input)
        {
            _currentHeadRotation.x = Mathf.Clamp(_currentHeadRotation.x + input.y, -_maximumRotationAngle.y, _maximumRotationAngle.y);
            _currentHeadRotation.y = Mathf.Clamp(_currentHeadRotation.y + input.x, -_maximumRotationAngle.x, _maximumRotationAngle.x);

            _cinemachineVirtualCamera.transform.localEulerAngles = _currentHeadRotation;
        }
    }
}
