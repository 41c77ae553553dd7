/*
 * Swings the camera around the vehicle's vertical axis according to the vehicle's slip angle, so
 * the view turns during a slide. The target angle is the slip angle scaled by curves over the
 * absolute slip and the speed. The offset is damped toward it with a slip-dependent force and
 * clamped to MaxRotationAngle. The raw camera position is then rotated around the vehicle by that
 * offset.
 */
using Cinemachine;
using UnityEngine;

namespace Drasario.Racing.CinemachineCamera
{
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/3062235228/Camera+Extensions")]
    public sealed class CameraYawSlipCinemachineExtension : IRacingCameraCinemachineExtension<Camera.CameraYawSlipComponentSettings>
    {
        float _camAngle = 0.0f;
        float _offset = 0.0f;
        bool _lock = false;
        float _angleRatio = 0.0f;
        public float CameraAngle
        {
            get { return _camAngle; }
            set { _camAngle = value; }
        }
        public float AngleRatior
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
        /// Resets the swing to zero, so the camera starts with no slip offset.
        /// </summary>
        public override void Initialize()
        {
            _camAngle = 0.0f;
            _angleRatio = 0.0f;
            _offset = 0.0f;
        }

        protected override void UpdateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            // The null-conditional operator also covers a missing DynamicsModule, and the camera
            // state is left untouched in that case.
            if(VehicleActor.DynamicsModule?.Dynamics == null){return;}
            
            //Raw position of camera
            Vector3 initPos = state.RawPosition;
            //Current vehicle transform
            Transform vehicleTransform = VehicleCamera.TargetVehicleActor.transform;
            //Evaluate the car angle
            float carAngle = VehicleActor.DynamicsModule.Dynamics.SlipAngleInDeg;
            // Curves are sampled with the absolute slip, so left and right slides behave the same.
            // The sign comes from carAngle itself.
            float carAngleAbs = Mathf.Abs(carAngle);
            //Evaluate the speed
            float carSpeed = VehicleActor.DynamicsModule.Dynamics.VelocityFiltered.magnitude;

            // The target is slip times the multiplier curve at |slip| times the speed curve at
            // filtered speed. While locked, the last offset is held.
            if (!_lock)
            {
                //Get final offset
                float destination = carAngle * Settings.AngleMultiplier.Evaluate(carAngleAbs) * Settings.SpeedInfluence.Evaluate(carSpeed);

                //Damp force by car angle
                float dampForce = Settings.DampingByAngle.Evaluate(carAngleAbs);
                //Damp the final offset to create smooth motion
                _offset = Damp(_offset, destination, dampForce, deltaTime);
                //Clamp offset if needed
                _offset = ClampMaxAngle(_offset, Settings.MaxRotationAngle);
            }

            //Clamp cam angle
            _camAngle = ClampMaxAngle(_offset, 360.0f);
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
        }
        /// <summary>
        /// Exponential approach: ratio = 1 - exp(-force*deltaTime). With force 0 the offset does
        /// not move.
        /// </summary>
        private float Damp(float value, float destination, float damperForce, float deltaTime)
        {
            float ratio = 1f - Mathf.Exp(-damperForce * deltaTime);
            return Mathf.Lerp(value, destination, ratio);
        }
        /// <summary>
        /// Symmetric clamp. Example with a max of 30: 45 becomes 30, and -30 or anything lower
        /// becomes -30.
        /// </summary>
        private float ClampMaxAngle(float angle, float maxAngle)
        {
            if (angle > maxAngle)
                angle = maxAngle;
            if (angle <= -maxAngle)
                angle = -maxAngle;
            return angle;
        }

    }

}
