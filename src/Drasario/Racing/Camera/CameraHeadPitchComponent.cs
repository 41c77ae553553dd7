/*
 * Tilts the camera's pitch with the vehicle's longitudinal acceleration, like a driver's head
 * rocking under throttle and braking. `Initialize` creates an acceleration recorder and stores the
 * camera transform. Each update adds the current linear acceleration to the recorder and takes the
 * forward component of the recorder's average in camera space. It divides that by an attenuation
 * factor and smooths the result into a pitch angle. The angle is multiplied into the state's
 * orientation correction. `Dispose` clears the recorder and releases the transform.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    [HelpURL("https://docs.example/wiki/Camera+Extensions")]
    public sealed class CameraHeadPitchComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField, Tooltip(" Attenuation of the vehicle longitudinal acceleration.")]
        private float _headPitchAttenuationFactor = 5f;

        [SerializeField, Tooltip("Smooth time applied to the change of head pitch.")]
        private float _headPitchSmoothTime = .2f;

        public float HeadPitchAttenuationFactor => _headPitchAttenuationFactor;
        public float HeadPitchSmoothTime => _headPitchSmoothTime;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera)
            => null;
    }

    public sealed class CameraHeadPitchComponent : IRacingCameraComponent<CameraHeadPitchComponentSettings>
    {
        /// <summary>
        /// Size passed to the recorder when it is created in `Initialize`.
        /// </summary>
        private const int RECORDER_START_SIZE = 25;
        private float _headPitchAngle;
        private float _headPitchAngleVelocity;

        private Vector3Recorder m_AccelerationRecorder;

        [SerializeField]
        private float _headPitchAttenuationFactor = 5f;

        [SerializeField]
        private float _headPitchSmoothTime = .2f;

        private Vector3 _deltaRotation = Vector3.zero;
        private Transform _cameraTransform;

        public CameraHeadPitchComponent(
            CameraHeadPitchComponentSettings settings,
            IRacingCamera racingCamera) : base(settings, racingCamera)
        {
        }

        public override void Dispose()
        {
            if (m_AccelerationRecorder != null)
            {
                m_AccelerationRecorder.Clear();
                m_AccelerationRecorder = null;
            }

            _cameraTransform = null;

            base.Dispose();
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            m_AccelerationRecorder = new Vector3Recorder(RECORDER_START_SIZE);
            // Seeds the recorder with a zero sample, so it already holds a value before the first
            // update adds real data.
            m_AccelerationRecorder.AddValue(Vector3.zero);
            _cameraTransform = racingCameraTransform;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaRotation = Vector3.zero;

            // `Initialize` must have run before this line, since the recorder and the camera
            // transform are created there.
            m_AccelerationRecorder.AddValue(Actor.DynamicsModule.Dynamics.LinearAcceleration);

            // Example: an average forward acceleration of 10 in camera space with a factor of 5
            // gives a target pitch of 2 degrees.
            var headPitchValue = _cameraTransform.InverseTransformVector(m_AccelerationRecorder.AverageValue).z / _headPitchAttenuationFactor;

            // Skips smoothing on frames with no elapsed time, so a paused frame holds the current
            // angle.
            if (deltaTime > 0)
            {
                _headPitchAngle = Mathf.SmoothDamp(_headPitchAngle, headPitchValue,
                    ref _headPitchAngleVelocity, _headPitchSmoothTime);
            }

            // The angle is negated: a positive Euler X rotation tilts the view down, so forward
            // acceleration tilts it up.
            _deltaRotation = new Vector3(-_headPitchAngle, 0f, 0f);

            cameraState.OrientationCorrection *= Quaternion.Euler(_deltaRotation);
        }

        public override Vector3 GetDeltaRotation(out bool enabled)
        {
            enabled = true;
            return _deltaRotation;
        }
    }
}
