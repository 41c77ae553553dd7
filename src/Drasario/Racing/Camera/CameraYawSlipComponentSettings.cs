namespace Drasario.Racing.Camera
{
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Racer;
    using UnityEngine;

    /// <summary>
    ///  Enables the horizontal movement around the player
    ///  
    ///  Description:
    ///  
    ///  1) Calculates the slip angle between the camera and the player and its angle, speed and damp contributions.
    /// 
    ///  2) Rotates the camera around the player
    /// </summary>
    [HelpURL("https://docs.example/camera-extensions")]
    public sealed class CameraYawSlipComponentSettings : IRacingCameraComponentSettings
    {
        // Damping settings
        [SerializeField, Tooltip("Max angle offset apply to the yaw."), Range(1f, 360f)]
        private float _maxRotationAngle = 360f;
        [SerializeField, Tooltip("Curve of slip angle multiplication by slip angle value.")]
        private AnimationCurve _angleMultiplier = AnimationCurve.EaseInOut(0, 0, 1, 1);
        [SerializeField, Tooltip("Curve of angle multiplication by speed value.")]
        private AnimationCurve _speedInfluence = AnimationCurve.EaseInOut(0, 1, 1, 0);
        [SerializeField, Tooltip("Curve of damping value by angle value.")]
        private AnimationCurve _dampingByAngle = AnimationCurve.EaseInOut(0, 0, 1, 1);

        public float MaxRotationAngle => _maxRotationAngle;
        public AnimationCurve AngleMultiplier => _angleMultiplier;
        public AnimationCurve SpeedInfluence => _speedInfluence;
        public AnimationCurve DampingByAngle => _dampingByAngle;

        /// <summary>
        /// Returns null; the component is not created here.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) => default;
    }
}
