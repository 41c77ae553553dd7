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
    ///  1) Calculates the rotation angle between the camera and the player and their speed factor per angle.
    ///  
    ///  2) Moves the camera around the player
    /// 
    ///  3) Creates an offset from car angles to camera angle
    /// </summary>
    [HelpURL("https://docs.example/camera-extensions")]
    public sealed class CameraYawComponentSettings : IRacingCameraComponentSettings
    {
        /// <summary>
        /// The component divides by this; the range keeps it from zero.
        /// </summary>
        [SerializeField, Range(1f, 360f)] private float _maxRotationAngle = 360f;
        /// <summary>
        /// The exponential damping rate before the curve scales it.
        /// </summary>
        [SerializeField] private float _damperForce = 0.6f;
        /// <summary>
        /// Maps lag ratio from 0 to 1 onto a multiplier of the damper force.
        /// </summary>
        [SerializeField] private AnimationCurve _forceByAngleRatio = AnimationCurve.EaseInOut(0, 0, 1, 1);
        /// <summary>
        /// Not read by the yaw component.
        /// </summary>
        [SerializeField] private bool _activeLookAtRotation;

        public float MaxRotationAngle => _maxRotationAngle;
        public float DamperForce => _damperForce;
        public AnimationCurve ForceByAngleRatio => _forceByAngleRatio;
        public bool ActiveLookAtRotation => _activeLookAtRotation;

        /// <summary>
        /// Returns null; the component is not created here.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) => default;
    }
}
