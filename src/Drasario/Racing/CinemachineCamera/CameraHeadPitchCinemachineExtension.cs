/*
 * Pitches the camera with the vehicle's fore-aft acceleration. Each frame it adds the linear
 * acceleration to a 25-sample recorder and converts the recorder's average into the hotspot's
 * local space. It then smooths the forward component into an angle applied as an orientation
 * correction.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Game;
using Drasario.Racing.Actor;
using Drasario.Racing.Camera;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://wiki.example/pages/Camera+Extensions")]
    public sealed class CameraHeadPitchCinemachineExtension : IRacingCameraCinemachineExtension<CameraHeadPitchComponentSettings>
    {
        private float _headPitchAngle;
        private float _headPitchAngleVelocity;
        private Drasario.Common.Vector3Recorder _accelerationRecorder = new Vector3Recorder(25);
        private Vector3 _deltaRotation = Vector3.zero;

        private Transform _cameraTransform;

        protected override void OnDestroy()
        {
            _accelerationRecorder.Clear();
            _cameraTransform = null;
            base.OnDestroy();
        }

        public override void Initialize()
        {
            _accelerationRecorder.Clear();
            // Seeds the recorder with a zero sample so it is not empty on the first update.
            _accelerationRecorder.AddValue(Vector3.zero);
            _cameraTransform = Hotspot.transform;
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref Cinemachine.CameraState state, float deltaTime)
        {
            _deltaRotation = Vector3.zero;

            Dynamics dynamics = VehicleActor.DynamicsModule.Dynamics;
            _accelerationRecorder.AddValue(dynamics.LinearAcceleration);

            // Only the local z component is used, divided by HeadPitchAttenuationFactor to turn
            // acceleration into degrees.
            float headPitchTarget = _cameraTransform.InverseTransformVector(_accelerationRecorder.AverageValue).z / Settings.HeadPitchAttenuationFactor;
            // Time.deltaTime is zero when the time scale is zero; the angle then holds its last
            // value.
            if (Time.deltaTime > 0f)
            {
                _headPitchAngle = Mathf.SmoothDamp(_headPitchAngle, headPitchTarget, ref _headPitchAngleVelocity, Settings.HeadPitchSmoothTime);
            }
            // A negative x Euler angle pitches the view up in Unity, so forward acceleration tilts
            // the camera upward.
            _deltaRotation = new Vector3(-_headPitchAngle, 0, 0);

            state.OrientationCorrection *= Quaternion.Euler(_deltaRotation);
        }
    }
}
