/*
 * Swings the camera around the vehicle's vertical axis so it lags behind the vehicle's yaw. An
 * offset chases the vehicle's yaw change since Initialize, with a damping force set from a curve
 * over how far the camera has already swung. The raw camera position is rotated around the vehicle
 * by the remaining gap. When enabled in settings, the hotspot's look-at point is rotated the same
 * way.
 */
using Cinemachine;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/3062235228/Camera+Extensions")]
    public sealed class CameraYawCinemachineExtension : IRacingCameraCinemachineExtension<Camera.CameraYawComponentSettings>
    {
        /// <summary>
        /// Vehicle yaw captured in Initialize. All later yaw is measured relative to it.
        /// </summary>
        float _initCarAngle = 0.0f;
        float _camAngle = 0.0f;
        float _carAngle = 0.0f;
        float _offset = 0.0f;
        float _angleRatio = 0.0f;
        float _finalDamperForce = 0.0f;
        bool _lock = false;
        bool _skipDamping = false;
        public float CameraAngle
        {
            get { return _camAngle; }
            set { _camAngle = value; }
        }
        public float AngleRatio
        {
            get { return _angleRatio; }
            set { _angleRatio = value; }
        }
        public float Offset
        {
            get { return _offset; }
            set { _offset = value; }
        }
        public bool Lock
        {
            get { return _lock; }
            set { _lock = value; }
        }
        
        /// <summary>
        /// Must run while the target vehicle is available, since it reads that vehicle's yaw as the
        /// reference.
        /// </summary>
        public override void Initialize()
        {
            _initCarAngle = VehicleCamera.TargetVehicleActor.transform.rotation.eulerAngles.y;
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
        }

        /// <summary>
        /// Makes the first update after enabling jump straight to the target instead of damping
        /// toward it from an old offset.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            _skipDamping = true;
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            //Raw position of camera
            Vector3 initPos = state.RawPosition;
            //Current vehicle transform
            Transform vehicleTransform = VehicleCamera.TargetVehicleActor.transform;
            //Calculate the angle between original and current state
            float currentAngle = vehicleTransform.rotation.eulerAngles.y;
            // Sign convention: turning the vehicle from yaw 0 to 30 gives a _carAngle of -30.
            _carAngle = _initCarAngle - currentAngle;

            // While locked, _offset stays frozen, so the camera angle follows the full yaw change
            // since the lock.
            if (!_lock)
            {
                // The ratio measures the current swing against MaxRotationAngle. Example:
                // _camAngle 15 and MaxRotationAngle 30 give 0.5, and the curve at 0.5 scales
                // DamperForce.
                _angleRatio = Mathf.Abs(Mathf.DeltaAngle(_camAngle, 0.0f)) / Settings.MaxRotationAngle;
                _finalDamperForce = Settings.ForceByAngleRatio.Evaluate(_angleRatio) * Settings.DamperForce;

                //Offset is evaluated by the fastest angle
                float destination = _offset + Mathf.DeltaAngle(_offset, _carAngle);

                if (_skipDamping)
                {
                    _skipDamping = false;
                    _offset = destination;
                }
                else
                {
                    // The destination is the offset plus the shortest signed step to _carAngle, so
                    // the offset never goes the long way round. Example: offset 350 and car angle
                    // 10 give destination 370.
                    _offset = Damp(_offset, destination, _finalDamperForce, deltaTime);
                }

                // Brings the example's 370 back to 10.
                _offset = Clamp360(_offset);
            }
            //Get RigCam local angle with offset
            _camAngle = Clamp360(_carAngle - _offset);
            //Create a new rotation from the offset
            Quaternion localRot = Quaternion.AngleAxis(_camAngle, Vector3.up);
            //InverseTransformPoint from original position
            Vector3 localPos = vehicleTransform.InverseTransformPoint(initPos);
            //Rotate local position
            localPos = localRot * localPos;
            //Transform the local position with the vehicle transform
            Vector3 finalPos = vehicleTransform.TransformPoint(localPos);
            //Rig position set
            state.RawPosition = finalPos;

            // The hotspot's starting look-at offset is rotated by the same local yaw, so the aim
            // point swings with the rig.
            if (Settings.ActiveLookAtRotation)
            {
                //Set Align cam LookAt
                Vector3 lookAtPos = Hotspot.StartLocalLookAtOffset;
                Vector3 rotLookAt = localRot * lookAtPos;
                Hotspot.SetLookAtPos(rotLookAt);
            }
        }
        /// <summary>
        /// Exponential approach, so the pull is largely independent of frame rate. Example: force 5
        /// and deltaTime 0.02 give a ratio of about 0.095, moving about 9.5% of the way to the
        /// target.
        /// </summary>
        private float Damp(float value, float destination, float damperForce, float deltaTime)
        {
            float ratio = 1f - Mathf.Exp(-damperForce * deltaTime);
            return Mathf.Lerp(value, destination, ratio);
        }
        /// <summary>
        /// Wraps by at most one turn per call: 370 becomes 10, and -360 becomes 0. Exactly 360 is
        /// left unchanged.
        /// </summary>
        private float Clamp360(float angle)
        {
            if (angle > 360f)
                angle -= 360f;
            if (angle <= -360f)
                angle += 360f;
            return angle;
        }
    }

}
