/*
 * Spins a transform continuously by adding a per-axis speed to stored Euler angles every frame.
 * The speed can optionally follow the time scale, and the spin can optionally freeze while the
 * global pause manager reports a pause. Start caches the transform, seeds the stored angle from
 * the current local rotation and registers with the pause manager. OnDestroy unregisters. Between
 * those calls the manager drives OnGamePaused and OnGameResumed, and callers can swap the
 * serialized speed for a temporary override.
 */
namespace Drasario.Core.Gameplay
{
    using Drasario.Common;
    using UnityEngine;

    [AddComponentMenu("Animation/Euler Rotator")]
    public class AnimationEulerRotator : MonoBehaviour, IPausable
    {
        /// <summary>
        /// Degrees per second around each local axis; the default spins around Y only.
        /// </summary>
        [SerializeField]
        private Vector3 _rotationSpeed = Vector3.up;

        [SerializeField]
        private bool _isAffectedByTimeScale;

        [SerializeField]
        private bool _isAffectedByPause;

        public Vector3 RotationSpeed => _rotationSpeed;

        /// <summary>
        /// Accumulated angles in degrees, wrapped with Repeat(360f) after each step and never read
        /// back from the transform.
        /// </summary>
        private Vector3 _currentAngle = Vector3.zero;
        private Transform _appliedTranform;
        private bool _paused = false;
        private Vector3? _rotationSpeedOverride = null;

        protected void Start()
        {
            _appliedTranform = transform;
            // Seeding from the scene rotation lets the first frame continue from the authored pose
            // instead of snapping to zero.
            _currentAngle = _appliedTranform.localRotation.eulerAngles;

            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
            // Covers the case where the game is already paused when this component starts, since
            // no pause callback would arrive for it.
            if (TrueSingleton<PauseManager>.Instance.IsPaused && _isAffectedByPause)
            {
                _paused = true;
            }
        }

        protected void Update()
        {
            if (_paused) return;

            // Unscaled time keeps the spin at full speed even when Time.timeScale is slowed or
            // zero.
            float deltaTime = (_isAffectedByTimeScale) ? Time.deltaTime : Time.unscaledDeltaTime;

            // Example: an override of (0, 90, 0) with deltaTime 0.5 adds 45 degrees around Y this
            // frame, and the serialized speed is ignored.
            if (_rotationSpeedOverride.HasValue)
            {
                SetAngle(_currentAngle + deltaTime * _rotationSpeedOverride.Value);
            }
            else
            {
                SetAngle(_currentAngle + deltaTime * RotationSpeed);
            }
        }

        protected void OnDestroy()
        {
            // Skips unregistering when no pause manager instance exists, for example when it was
            // destroyed first.
            if (TrueSingleton<PauseManager>.HasInstance)
            {
                TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);
            }

            _appliedTranform = null;
        }

        public void OnGamePaused()
        {
            if (_isAffectedByPause)
            {
                _paused = true;
            }
        }

        public void OnGameResumed()
        {
            if (_isAffectedByPause)
            {
                _paused = false;
            }
        }

        private void SetAngle(Vector3 wantedAngle)
        {
            // The stored value is wrapped but the transform receives the unwrapped angle; both
            // describe the same orientation.
            _currentAngle = wantedAngle.Repeat(360f);
            _appliedTranform.localRotation = Quaternion.Euler(wantedAngle);
        }

        /// <summary>
        /// The value is used directly as degrees per second, not multiplied with RotationSpeed.
        /// </summary>
        public void SetRotationSpeedOverride(Vector3 speedFactor)
        {
            _rotationSpeedOverride = speedFactor;
        }

        public void RemoveRotationSpeedOverride()
        {
            _rotationSpeedOverride = null;
        }
    }
}
