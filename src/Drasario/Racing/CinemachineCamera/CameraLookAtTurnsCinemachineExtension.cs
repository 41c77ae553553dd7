/*
 * Turns the look-at point toward the steering direction. The steering input picks an angle between
 * plus and minus a speed-dependent limit. That angle is smoothed and the look-at point is rotated
 * by it about the follow target's up axis.
 */
using Cinemachine;
using Drasario.Game;
using Drasario.Racing.Actor;
using Drasario.Racing.Camera;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    public sealed class CameraLookAtTurnsCinemachineExtension : IRacingCameraCinemachineExtension<CameraLookAtTurnsComponentSettings>
    {
        private Vector3 _deltaRotation = Vector3.zero;

        private float _steeringPosition;
        private float _forwardSpeedAngle;
        private float _currentForwardSpeedAngle;
        private float _currentForwardSpeedAngleVelocity;

        public override void Initialize()
        {

        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref Cinemachine.CameraState state, float deltaTime)
        {
            _deltaRotation = Vector3.zero;

            Dynamics dynamics = VehicleActor.DynamicsModule.Dynamics;

            Vector3 referenceLookAt = state.ReferenceLookAt;
            Vector3 velocity = dynamics.VelocityFiltered;

            _steeringPosition = dynamics.InputController.Steering.Position;
            // Maps steering from -1..1 to 0..1 for Lerp; steering 0.5 gives 0.75, and with a 10
            // degree limit the target angle is 5 degrees.
            float normalizedSteering = (_steeringPosition + 1f) * 0.5f;
            float maxYawBySpeed = Settings.MaxAngleBySpeed.Evaluate(velocity.magnitude);
            _forwardSpeedAngle = Mathf.Lerp(-maxYawBySpeed, maxYawBySpeed, normalizedSteering);

            // SmoothDampAngle handles wrap-around at 360 degrees, and MaxSpeed caps how fast the
            // angle changes, in degrees per second.
            _currentForwardSpeedAngle = Mathf.SmoothDampAngle(_currentForwardSpeedAngle, _forwardSpeedAngle, ref _currentForwardSpeedAngleVelocity, Settings.SmoothTime, Settings.MaxSpeed);
            Quaternion rotation = Quaternion.AngleAxis(_currentForwardSpeedAngle, Vector3.up);
            Transform followTransform = vcam.Follow.transform;

            // The rotation happens in the follow transform's local space, so it turns about that
            // transform's local up axis through its origin.
            Vector3 lookAtOnFollowParent = followTransform.InverseTransformPoint(referenceLookAt);
            Vector3 rotatedLookAtOnFollowParent = rotation * lookAtOnFollowParent;

            // _deltaRotation holds a world-space point here: the rotated look-at.
            _deltaRotation = followTransform.TransformPoint(rotatedLookAtOnFollowParent);
            state.ReferenceLookAt = _deltaRotation;
        }
    }
}
