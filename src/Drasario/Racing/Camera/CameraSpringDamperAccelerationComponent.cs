/*
 * Simulates a mass on a spring attached to the camera and pushes it with the vehicle's linear
 * acceleration, so the camera lags and overshoots as the vehicle speeds up, brakes or turns. Each
 * update records the acceleration and expresses the recorder's average in camera-local axes. It
 * advances the spring in fixed steps of _stepTimeSec, with the acceleration interpolated across
 * them, and carries the leftover time into the next frame. Updates resume from the state at the
 * last whole step, so the partial step simulated each frame is never kept. The mass offset goes
 * back to world space and is added to the raw position. An optional pitch follows forward
 * acceleration, and a frame longer than _maxDeltaTime resets everything.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public sealed class CameraSpringDamperAccelerationComponent : IRacingCameraComponent<CameraSpringDamperAccelerationComponentSettings>
    {
        // Fields
        // ---------------------------------------------------------------------------

        [SerializeField]
        private float _stepTimeSec = 1.0f / 120.0f;
        /// <summary>
        /// Frames longer than this reset the simulation instead of stepping it.
        /// </summary>
        [SerializeField]
        private float _maxDeltaTime = 2.0f;
        /// <summary>
        /// Divides the total force, so a heavier mass responds more slowly.
        /// </summary>
        [SerializeField]
        private float _cameraMass = 1.0f;
        /// <summary>
        /// Negative per-axis factors make the spring pull the mass back toward zero offset; with
        /// -10 and an offset of 0.1, the force is -1.
        /// </summary>
        [SerializeField]
        private Vector3 _springFactor = new Vector3(-10.0f, -10.0f, -10.0f);
        /// <summary>
        /// Negative factors oppose the current velocity, draining energy so the swing settles.
        /// </summary>
        [SerializeField]
        private Vector3 _damperFactor = new Vector3(-1.0f, -1.0f, -1.0f);
        /// <summary>
        /// Per-axis scale of the acceleration before it pushes the mass; 0 on an axis ignores
        /// acceleration there.
        /// </summary>
        [SerializeField]
        private Vector3 _accelerationAttenuation = new Vector3(1.0f, 1.0f, 1.0f);
        [SerializeField]
        private bool _invertLateralAccel;
        [SerializeField]
        private bool _headPitch;
        [SerializeField]
        private float _headPitchAttenuationFactor = 5.0f;
        [SerializeField]
        private float _headPitchSmoothTime = 0.2f;
        /// <summary>
        /// Range x..y that clamps the mass's z offset after each step; the other axes are not
        /// limited.
        /// </summary>
        [SerializeField, MinMax(-20.0f, 20.0f)]
        private Vector2 _stretchingLimitForward = new Vector2(-1.0f, 1.0f);

        /// <summary>
        /// Spring state for the current frame, reloaded each update from the last whole-step state.
        /// </summary>
        private Vector3 _massPosition = Vector3.zero;
        private Vector3 _massVelocity = Vector3.zero;

        /// <summary>
        /// Smoothed pitch angle in degrees, with the velocity SmoothDamp needs between calls.
        /// </summary>
        private float _headPitchAngle = 0.0f;
        private float _headPitchAngleVelocity = 0.0f;

        private Vector3Recorder _accelerationRecorder = new Vector3Recorder(25);
        /// <summary>
        /// State after the last whole fixed step; each update resumes from here, so the partial
        /// step run at the end of a frame is discarded and redone later as part of whole steps.
        /// </summary>
        private Vector3 _lastFixedStepMassPosition = Vector3.zero;
        private Vector3 _lastFixedStepMassVelocity = Vector3.zero;
        private Vector3 _lastFixedStepAcceleration = Vector3.zero;
        /// <summary>
        /// Time left over after the last whole step, added to the next frame's delta.
        /// </summary>
        private float _timeRemainingFromLastUpdate = 0.0f;
        private float _lastUpdateTime = 0.0f;

        private Vector3 _deltaPosition = Vector3.zero;
        private Vector3 _deltaRotation = Vector3.zero;

        /// <summary>
        /// Camera transform whose axes convert the acceleration into local space and the mass
        /// offset back into world space.
        /// </summary>
        private Transform _cameraTransform = null;

        // Constructor
        // ===========================================================================

        public CameraSpringDamperAccelerationComponent(CameraSpringDamperAccelerationComponentSettings settings,
                                                       IRacingCamera racingCamera)
            : base(settings, racingCamera)
        {
        }

        // IRacingCameraComponent Methods
        // ===========================================================================

        public override void Dispose()
        {
            _accelerationRecorder.Clear();
            _cameraTransform = null;
            base.Dispose();
        }

        public override void Initialize(RacingCameraState cameraState, Racer.IRacer racer, Actor.VehicleActor.IVehicleActor targetVehicleActor, Transform racingCameraTransform)
        {
            base.Initialize(cameraState, racer, targetVehicleActor, racingCameraTransform);

            // Puts the mass at rest at zero offset and makes that the resume point for the next
            // update.
            _massPosition = Vector3.zero;
            _massVelocity = Vector3.zero;
            _lastFixedStepMassPosition = _massPosition;
            _lastFixedStepMassVelocity = _massVelocity;
            _lastUpdateTime = Time.realtimeSinceStartup;

            _accelerationRecorder.Clear();
            // Seeds the recorder with one zero sample, matching the mass at rest.
            _accelerationRecorder.AddValue(Vector3.zero);

            _cameraTransform = racingCameraTransform;
            _lastFixedStepAcceleration = Vector3.zero;
        }

        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            _deltaPosition = Vector3.zero;
            _deltaRotation = Vector3.zero;

            // A long frame re-runs Initialize, returning the mass to rest, and leaves both deltas
            // at zero for this frame.
            if (deltaTime > _maxDeltaTime)
            {
                Initialize(cameraState, Racer, Actor, _cameraTransform);
                return;
            }

            deltaTime += _timeRemainingFromLastUpdate;
            _lastUpdateTime = Time.realtimeSinceStartup;

            // Example: 0.02 s plus 0.003 s left over is 0.023 s; with steps of 1/120 s that gives
            // floor(2.76) = 2 whole steps and 0.0063 s remaining.
            int fixedStepCount = Mathf.FloorToInt(deltaTime / _stepTimeSec);
            _massPosition = _lastFixedStepMassPosition;
            _massVelocity = _lastFixedStepMassVelocity;
            var previousAccel = _lastFixedStepAcceleration;

            _accelerationRecorder.AddValue(Actor.DynamicsModule.Dynamics.LinearAcceleration);
            var localAccel = _cameraTransform.InverseTransformVector(_accelerationRecorder.AverageValue);

            // Do fixed steps
            for (int i = 1; i <= fixedStepCount; i++)
            {
                // Spreads the change from the previous to the new acceleration across the steps;
                // in the example the steps sit at 0.36 and 0.72 of the way, so the stored
                // acceleration stops short of the new value.
                var lerpFactor = (i * _stepTimeSec) / deltaTime;
                var interpolatedAccel = Vector3.Lerp(previousAccel, localAccel, lerpFactor);

                UpdateSpringDamper(interpolatedAccel, _stepTimeSec);

                if (i == fixedStepCount)
                {
                    _lastFixedStepAcceleration = interpolatedAccel;
                    _lastFixedStepMassPosition = _massPosition;
                    _lastFixedStepMassVelocity = _massVelocity;
                }
            }

            var timeRemaining = deltaTime - (fixedStepCount * _stepTimeSec);
            _timeRemainingFromLastUpdate = timeRemaining;

            // Update position from fixed updates to smooth the damping between fixed updates
            UpdateSpringDamper(localAccel, timeRemaining);

            // The local mass offset becomes a world vector through the camera's axes and is added
            // on top of earlier position changes.
            _deltaPosition = _cameraTransform.TransformVector(_massPosition);
            cameraState.RawPosition += _deltaPosition;

            if (_headPitch)
            {
                // Example: a z acceleration of 10 with the default factor of 5 gives a target of
                // 2, eased in over about _headPitchSmoothTime seconds.
                var force = localAccel.z / _headPitchAttenuationFactor;
                _headPitchAngle = Mathf.SmoothDamp(_headPitchAngle, force, ref _headPitchAngleVelocity, _headPitchSmoothTime);
                _deltaRotation.x = -_headPitchAngle;
                // Quaternion.Euler takes degrees, so the example pitches by -2 degrees about x,
                // composed onto any earlier correction.
                cameraState.OrientationCorrection *= Quaternion.Euler(_deltaRotation);
            }
        }

        // Private methods
        // ===========================================================================

        private void UpdateSpringDamper(Vector3 localSpaceAcceleration, float deltaTime)
        {
            var oldPosition = _massPosition;

            var accelerationForce = Vector3.Scale(localSpaceAcceleration, _accelerationAttenuation);
            if (_invertLateralAccel)
            {
                accelerationForce = Vector3.Scale(accelerationForce, new Vector3(-1.0f, 1.0f, 1.0f));
            }

            var springForce = Vector3.Scale(_springFactor, oldPosition);
            var damperForce = Vector3.Scale(_damperFactor, _massVelocity);

            // Spring and damper terms restore because their factors are negative, and the push is
            // subtracted; at rest with mass 1 and a z acceleration of 5, the total z force is -5.
            var totalForce = (springForce + damperForce - accelerationForce) / _cameraMass;

            // The velocity is updated first and the new velocity moves the position; with a step
            // of 1/120 s the example gives a velocity of -0.042 and a position of -0.00035.
            _massVelocity += totalForce * deltaTime;
            var massDelta = _massVelocity * deltaTime;
            _massPosition += massDelta;

            // With the default -1..1 limits, a z of 1.3 becomes 1 and -1.3 becomes -1.
            if (_massPosition.z > _stretchingLimitForward.y)
            {
                _massPosition.z = _stretchingLimitForward.y;
            }
            else if (_massPosition.z < _stretchingLimitForward.x)
            {
                _massPosition.z = _stretchingLimitForward.x;
            }
        }

        // Public methods
        // ===========================================================================

        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            // Offset added in the last update, zero when that frame reset; always reported as
            // enabled.
            enabled = true;
            return _deltaPosition;
        }

        public override Vector3 GetDeltaRotation(out bool enabled)
        {
            // Pitch added in the last update, zero when head pitch is off or the frame reset.
            enabled = true;
            return _deltaRotation;
        }
    }

    #region Help URL
    // Settings exposing the spring tuning values read-only, each with a tooltip describing its
    // effect.
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/3062235228/Camera+Extensions")]
    #endregion
    public sealed class CameraSpringDamperAccelerationComponentSettings : IRacingCameraComponentSettings
    {
        // Properties
        // ===========================================================================

        public float StepTimeSec => _stepTimeSec;
        public int AccelerationAverageFrames => _accelerationAverageFrames;
        public float MaxDeltaTime => _maxDeltaTime;
        public float CameraMass => _cameraMass;
        public Vector3 SpringFactor => _springFactor;
        public Vector3 DamperFactor => _damperFactor;
        public Vector3 AccelerationAttenuation => _accelerationAttenuation;
        public Vector3 DecelerationAttenuation => _decelerationAttenuation;
        public bool InvertLateralAccel => _invertLateralAccel;
        public bool HeadPitch => _headPitch;
        public float HeadPitchAttenuationFactor => _headPitchAttenuationFactor;
        public float HeadPitchSmoothTime => _headPitchSmoothTime;
        public Vector2 StretchingLimitForward => _stretchingLimitForward;

        // Fields
        // ---------------------------------------------------------------------------

        [SerializeField, Tooltip("Fixed step time on which the damping should be compute.")]
        private float _stepTimeSec = 1.0f / 120.0f;
        [SerializeField, Tooltip("Number of frames use to compute acceleration average. Value can't be change on runtime.")]
        private int _accelerationAverageFrames = 25;
        [SerializeField, Tooltip("Maximum delta time at which the damping is disabled.")]
        private float _maxDeltaTime = 2.0f;
        [SerializeField, Tooltip("Mass of the camera that will determined inertie of the camera.")]
        private float _cameraMass = 1.0f;
        [SerializeField, Tooltip("Spring factor that determined the stiffness of the spring.")]
        private Vector3 _springFactor = new Vector3(-10.0f, -10.0f, -10.0f);
        [SerializeField, Tooltip("Damper factor that determined the damping of the spring on each axis.")]
        private Vector3 _damperFactor = new Vector3(-1.0f, -1.0f, -1.0f);
        [SerializeField, Tooltip("Attenuation factor applied to the force based the vehicle linear acceleration.")]
        private Vector3 _accelerationAttenuation = new Vector3(1.0f, 1.0f, 1.0f);
        [SerializeField, Tooltip("Attenuation factor applied to the force based the vehicle linear deceleration.")]
        private Vector3 _decelerationAttenuation = new Vector3(1.0f, 1.0f, 1.0f);
        [SerializeField, Tooltip("True to invert acceleration attenuation X axis.")]
        private bool _invertLateralAccel;
        [SerializeField, Tooltip("True to use longitudinal acceleration to pitch rotation, faking head movements.")]
        private bool _headPitch;
        [SerializeField, Tooltip("If Head pitch is enable, factor apply to vehicle livear acceleration to define camera pitch angle.")]
        private float _headPitchAttenuationFactor = 5.0f;
        [SerializeField, Tooltip("If Head pitch is enable, speed of the damping of the head pitch angle.")]
        private float _headPitchSmoothTime = 0.2f;
        [SerializeField, Tooltip("Value that clamp the Z axis of the camera."), MinMax(-20.0f, 20.0f)]
        private Vector2 _stretchingLimitForward = new Vector2(-1.0f, 1.0f);

        // IRacingCameraComponentSettings Methods
        // ===========================================================================

        public override IRacingCameraComponent CreateRacingCameraComponent(IRacingCamera racingCamera) => null;
    }
}
