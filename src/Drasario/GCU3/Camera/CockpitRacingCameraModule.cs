/*
 * Lets the player steer the cockpit view with a stick by moving the Cinemachine composer's
 * screen-space aim point, and eases it back to a default point after a period without input.
 * Initialize must be called first to gather the virtual camera's composer, the cockpit stick from
 * a GCU3 vehicle input controller, and the starting yaw and pitch from the settings. Update then
 * changes yaw and pitch each frame and writes them to the composer's ScreenX and ScreenY.
 */
using Cinemachine;
using Drasario.GCU3.InputController;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.Camera
{
    [RequireComponent(typeof(CinemachineVirtualCamera))]
    public sealed class CockpitRacingCameraModule : MonoBehaviour
    {
        #region Fields
        [SerializeField] private CockpitRacingCameraModuleSettings _settings;

        private CinemachineVirtualCamera _cinemachineCamera;
        private CockpitCameraInputControl _inputControl;
        private GCU3RacingCamera _racingCamera;
        private CinemachineComposer _cinemachineComposer;

        /// <summary>
        /// Seconds since the stick was last off centre; any input resets it, and it is compared
        /// with the settings' return-to-center delay.
        /// </summary>
        private float _timeWithoutInput;
        /// <summary>
        /// Current aim point, held as composer ScreenY and ScreenX values rather than as angles.
        /// </summary>
        private float _pitch;
        private float _yaw;
        #endregion

        #region Methods
        private void OnDestroy()
        {
            _cinemachineCamera = null;
            _inputControl = null;
            _racingCamera = null;
            _cinemachineComposer = null;
        }

        public void Initialize(GCU3RacingCamera racingCamera, VehicleInputControllerActorModule inputModule)
        {
            _racingCamera = racingCamera;
            _cinemachineCamera = GetComponent<CinemachineVirtualCamera>();

            _cinemachineComposer = _cinemachineCamera.GetCinemachineComponent<CinemachineComposer>();

            // Only a GCU3 controller provides the cockpit stick; otherwise _inputControl stays
            // null and Update does nothing.
            if (inputModule.InputController is GCU3VehicleInputController gcu3Input)
            {
                _inputControl = gcu3Input.CockpitCamera;
            }

            _pitch = _settings.DefaultPitch;
            _yaw = _settings.DefaultYaw;
        }

        private void Update()
        {
            var dt = Time.deltaTime;
            if (_inputControl == null || dt <= 0f)
            {
                return;
            }

            var direction = _inputControl.Position;
            if (direction != Vector2.zero)
            {
                // Manhattan distance from the default aim point, used as the curve input so speed
                // can depend on how far the view has been pushed. For example, yaw 0.8 and pitch
                // 0.3 with defaults of 0.5 give 0.3 + 0.2 = 0.5.
                var distanceToCenter = Mathf.Abs(_settings.DefaultPitch - _pitch) + Mathf.Abs(_settings.DefaultYaw - _yaw);

                var speed = _settings.SpeedRotationFromCenterAnimationCurve.Evaluate(distanceToCenter) * dt;

                // Stick right lowers yaw and stick up raises pitch, each clamped to its configured
                // range.
                _yaw = Mathf.Clamp(_yaw - speed * direction.x, _settings.YawRange.x, _settings.YawRange.y);
                _pitch = Mathf.Clamp(_pitch + speed * direction.y, _settings.PitchRange.x, _settings.PitchRange.y);

                _timeWithoutInput = 0f;
            }
            else
            {
                // Waits out the delay before recentring; the frame whose time crosses the delay
                // still returns early, so recentring starts on the next frame.
                if (_timeWithoutInput < _settings.ReturnToCenterAfterNoInputTimer)
                {
                    _timeWithoutInput += Time.deltaTime;
                    return;
                }

                var distanceToCenter = Mathf.Abs(_settings.DefaultPitch - _pitch) + Mathf.Abs(_settings.DefaultYaw - _yaw);

                var speed = _settings.ReturnToCenterSpeedAnimationCurve.Evaluate(distanceToCenter) * dt;

                // The step points straight at the default point and has length speed, so both axes
                // move in proportion to their remaining offsets.
                var vector = new Vector2(_settings.DefaultYaw - _yaw, _settings.DefaultPitch - _pitch).normalized * speed;

                // Max or Min on each axis stops the step at the default value instead of
                // overshooting it; an axis already at its default has a zero step and stays there.
                if (_yaw > _settings.DefaultYaw)
                {
                    _yaw = Mathf.Max(_yaw + vector.x, _settings.DefaultYaw);
                }
                else
                {
                    _yaw = Mathf.Min(_yaw + vector.x, _settings.DefaultYaw);
                }

                if (_pitch > _settings.DefaultPitch)
                {
                    _pitch = Mathf.Max(_pitch + vector.y, _settings.DefaultPitch);
                }
                else
                {
                    _pitch = Mathf.Min(_pitch + vector.y, _settings.DefaultPitch);
                }
            }

            // Written on every frame that gets past the early returns, whether the frame had input
            // or was recentring.
            _cinemachineComposer.m_ScreenX = _yaw;
            _cinemachineComposer.m_ScreenY = _pitch;
        }
        #endregion
    }
}
