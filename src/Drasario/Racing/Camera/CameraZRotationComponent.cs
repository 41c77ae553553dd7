namespace Drasario.Racing.Camera
{
    using UnityEngine;

    /// <summary>
    ///  Enables the rotation of the camera based on the forward speed,
    ///  as well as the tilt to left: negative angle and tilt to the right: positive angle.
    ///  
    ///  Description:
    ///  
    ///  1) Calculates the forward speed from the player
    /// 
    ///  2) Calculates the signed angle between the speed direction and Transform.forward
    ///  
    ///  3) Clamps the angle to the max rotation angle
    ///  
    ///  4) Smooths the angle
    ///  
    ///  5) Rotates the camera position and look-at around the player's up axis
    /// </summary>
    public sealed class CameraZRotationComponent : IRacingCameraComponent<CameraZRotationComponentSettings>
    {
        [SerializeField] private float _maxRotationAngle = 60f;
        /// <summary>
        /// Below this speed the target angle is zero, so the camera eases back behind the car.
        /// </summary>
        [SerializeField] private float _minSpeedAmplitude = 0.01f;
        [SerializeField] private float _smoothTime = 0.5f;
        /// <summary>
        /// The cap on the angle's rate of change, in degrees per second, for SmoothDampAngle.
        /// </summary>
        [SerializeField] private float _maxSpeed = 10f;

        // Internal
        private float _currentForwardSpeedAngle;
        /// <summary>
        /// SmoothDampAngle state; must persist across frames.
        /// </summary>
        private float _currentForwardSpeedAngleVelocity;

        private Quaternion _currentRotation = Quaternion.identity;
        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        public CameraZRotationComponent(CameraZRotationComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera) { }


        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            Vector3 position = cameraState.RawPosition;
            Vector3 lookAt = cameraState.LookAt;

            Vector3 forwardSpeed = Actor.DynamicsModule.Dynamics.VelocityFiltered;

            // 1) Calculate the forward speed
            Vector3 speedDirection = Vector3.zero;
            float speedAngle = 0;
            if (forwardSpeed.magnitude < _minSpeedAmplitude)
            {
                speedAngle = 0f;
                // Yields a zero vector, since the magnitude read is of the zero vector itself.
                speedDirection = cameraState.Target.forward * speedDirection.magnitude;
            }
            else
            {
                // Flattened to the target's plane so only the heading difference counts.
                speedDirection = Vector3.ProjectOnPlane(forwardSpeed, cameraState.Target.up);

                speedAngle = Vector3.SignedAngle(cameraState.Target.forward, speedDirection, cameraState.Target.up);
                // Example: a drift of 75 degrees is held at 60 with the default.
                speedAngle = Mathf.Clamp(speedAngle, -_maxRotationAngle, _maxRotationAngle);
            }

            // SmoothDampAngle handles wrap-around, so 359 to 1 moves 2 degrees.
            _currentForwardSpeedAngle = Mathf.SmoothDampAngle(_currentForwardSpeedAngle, speedAngle, ref _currentForwardSpeedAngleVelocity, _smoothTime, _maxSpeed);

            Quaternion rotation = Quaternion.AngleAxis(_currentForwardSpeedAngle, Vector3.up);


            // Position
            var target = cameraState.Target.transform;
            var newPos = target.InverseTransformPoint(position);
            newPos = rotation * newPos;
            _deltaPosition = target.TransformPoint(newPos);
            cameraState.RawPosition = _deltaPosition;

            // LookAt
            var newRot = target.InverseTransformPoint(lookAt);
            var finalRot = rotation * newRot;
            // Holds the look-at point, not a rotation.
            _deltaRotation = target.TransformPoint(finalRot);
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
