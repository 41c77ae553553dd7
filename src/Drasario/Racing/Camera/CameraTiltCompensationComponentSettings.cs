namespace Drasario.Racing.Camera
{
    using UnityEngine;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Racer;

    /// <summary>
    /// Compensates z-axis rotation when device is rotated, by ease of use.
    /// </summary>
    public sealed class CameraTiltCompensationComponentSettings : IRacingCameraComponentSettings
    {
        // The maximum allowed tilt compensation.
        [SerializeField] private float _maxTiltCompensation = 40;
        // The smooth curve to control the transition between tilt compensations. Y value should be within [0 - 1].
        // Default value is an ease-in-out transition ([0,0] to [1,1]).
        [SerializeField] private AnimationCurve _smoothCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        public float MaxTiltCompensation => _maxTiltCompensation;
        public AnimationCurve SmoothCurve => _smoothCurve;
        
        /// <summary>
        /// Returns null; the component is not created here.
        /// </summary>
        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) => default;
    }
}
