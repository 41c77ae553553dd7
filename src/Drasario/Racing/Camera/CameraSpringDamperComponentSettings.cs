/*
 * Holds the spring-damper camera's tuning values in a ScriptableObject asset: per-axis spring and
 * damper factors, a mass, a fixed step length in seconds and a maximum delta time, each exposed
 * through a read-only property.
 */
namespace Drasario.Racing.Camera
{
    using UnityEngine;

    public sealed class CameraSpringDamperComponentSettings : IRacingCameraComponentSettings
    {
        [SerializeField] private Vector3 _springFactor = new Vector3(-100, -10, -100);
        [SerializeField] private Vector3 _damperFactor = new Vector3(-10, -1, -5);
        [SerializeField] private float _cameraMass = 0.5f;

        /// <summary>
        /// 1/120 gives a step of about 8.3 milliseconds.
        /// </summary>
        [SerializeField] private float _stepTimeSec = 1f / 120f;
        [SerializeField] private float _maxDeltaTime = 2f;

        public Vector3 SpringFactor => _springFactor;
        public Vector3 DamperFactor => _damperFactor;
        public float CameraMass => _cameraMass;
        public float StepTimeSec => _stepTimeSec;
        public float MaxDeltaTime => _maxDeltaTime;

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera vehicleCamera) => default;
    }
}
