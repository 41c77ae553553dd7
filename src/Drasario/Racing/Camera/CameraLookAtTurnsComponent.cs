/*
 * Swings the camera around the target vehicle as the player steers, so the view looks into the
 * turn. Each update reads the steering input and limits the swing angle with a curve of the
 * vehicle's speed. It smooths that angle and rotates the camera position and look-at point about
 * the target's local up axis. Only the rotated look-at is written back to the camera state. The
 * rotated position and look-at are kept for the two delta getters.
 */
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public sealed class CameraLookAtTurnsComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField]
        private float _smoothTime = 0.5f;

        [SerializeField]
        private float _maxSpeed = 10.0f;

        [SerializeField]
        private AnimationCurve _maxAngleBySpeed = AnimationCurve.Linear(0, 0, 1, 1);

        public float SmoothTime => _smoothTime;
        public float MaxSpeed => _maxSpeed;
        public AnimationCurve MaxAngleBySpeed => _maxAngleBySpeed;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) =>
            null;
    }

    public sealed class CameraLookAtTurnsComponent : IRacingCameraComponent<CameraLookAtTurnsComponentSettings>
    {
        private float _steeringPosition;
        private float _forwardSpeedAngle;
        private float _currentForwardSpeedAngle;
        private float _currentForwardSpeedAngleVelocity;

        [SerializeField]
        private float _smoothTime = 0.5f;

        [SerializeField]
        private float _maxSpeed = 10.0f;

        [SerializeField]
        private AnimationCurve _maxAngleBySpeed = AnimationCurve.Linear(0, 0, 1, 1);

        private Quaternion _currentRotation = Quaternion.identity;
        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public CameraLookAtTurnsComponent(
            CameraLookAtTurnsComponentSettings settings,
            IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            var degOrigin = cameraState.RawPosition;
            var degTarget = cameraState.LookAt;
            var velocity = Actor.DynamicsModule.Dynamics.VelocityFiltered;
            var steering = Actor.DynamicsModule.Dynamics.SteeringControl.Position;

            var inputController = Actor.VehicleInputControllerActorModule.InputController as Drasario.Vehicle.VehicleInputController;
            // Steering counts as zero when the input controller is missing or of another type,
            // which drifts the swing back to centre.
            _steeringPosition = inputController != null ? inputController.Steering.Position : 0f;

            // Maps steering from -1..1 to 0..1: -1 gives 0, centred gives 0.5, and full right
            // gives 1.
            var interpolationValue = (_steeringPosition + 1) * .5f;

            // With the default linear curve, the cap equals the speed up to 1 and stays at 1 above
            // that, since the curve clamps past its last key.
            var maxForwardSpeedAngle = _maxAngleBySpeed.Evaluate(velocity.magnitude);

            // Example: a cap of 10 degrees with steering 0.5 gives 0.75, so the target angle is 5
            // degrees.
            _forwardSpeedAngle = Mathf.Lerp(-maxForwardSpeedAngle, maxForwardSpeedAngle, interpolationValue);
            // `SmoothDampAngle` takes the shorter way around 360 degrees, and `_maxSpeed` caps how
            // fast the angle may change.
            _currentForwardSpeedAngle = Mathf.SmoothDampAngle(_currentForwardSpeedAngle, _forwardSpeedAngle, ref _currentForwardSpeedAngleVelocity, _smoothTime, _maxSpeed);

            var deltaRotation = Quaternion.AngleAxis(_currentForwardSpeedAngle, Vector3.up);

            // The rotation is applied in the target's local space, so the swing is about the
            // target's own up axis and pivots on its origin.
            var targetTransform = cameraState.Target.transform;
            var localPosition = targetTransform.InverseTransformPoint(degOrigin);
            localPosition = deltaRotation * localPosition;
            // `_deltaPosition` receives the rotated camera position in world space; the camera
            // state's position is not changed.
            _deltaPosition = targetTransform.TransformPoint(localPosition);

            var localLookAt = targetTransform.InverseTransformPoint(degTarget);
            var localRotation = deltaRotation * localLookAt;
            // The rotated world look-at point is both stored in `_deltaRotation` and written to
            // the state.
            _deltaRotation = targetTransform.TransformPoint(localRotation);
            cameraState.LookAt = _deltaRotation;

        }

        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = true;
            return _deltaPosition;
        }

        public override Vector3 GetDeltaRotation(out bool enabled)
        {
            enabled = true;
            return _deltaRotation;
        }
    }
}
