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
    public sealed class CameraZRotationComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField] private float _maxRotationAngle = 60f;
        /// <summary>
        /// Speed magnitude below which the swing returns to zero.
        /// </summary>
        [SerializeField] private float _minSpeedAmplitude = 0.01f;
        /// <summary>
        /// Roughly the time to reach the target angle.
        /// </summary>
        [SerializeField] private float _smoothTime = 0.5f;
        /// <summary>
        /// The cap on the angle's rate of change, in degrees per second.
        /// </summary>
        [SerializeField] private float _maxSpeed = 10f;

        public float MaxRotationAngle => _maxRotationAngle;
        public float MinSpeedAmplitude => _minSpeedAmplitude;
        public float SmoothTime => _smoothTime;
        public float MaxSpeed => _maxSpeed;

        /// <summary>
        /// Returns null; the component is not created here.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) => default;
    }
}
