namespace Drasario.Racing.Camera
{
    using UnityEngine;

    /// <summary>
    /// Chase-camera smoothing: a spring-damper mass follows the raw camera position in fixed
    /// sub-steps, so the result does not depend on the frame rate.
    /// </summary>
    public sealed class CameraSpringDamperComponent : IRacingCameraComponent<CameraSpringDamperComponentSettings>
    {
        /// <summary>
        /// Negative factors per camera axis (right, up, forward) pull the mass back toward
        /// equilibrium; a positive value would push it away.
        /// </summary>
        [SerializeField] private Vector3 _springFactor = new Vector3(-100, -10, -100);
        /// <summary>
        /// Damping is applied to the world-space velocity, per component, and opposes motion when
        /// negative.
        /// </summary>
        [SerializeField] private Vector3 _damperFactor = new Vector3(-10, -1, -5);
        /// <summary>
        /// Acceleration is divided by this, so it must not be zero.
        /// </summary>
        [SerializeField] private float _cameraMass = 0.5f;

        /// <summary>
        /// Fixed simulation step; at 1/120 s a 1/60 s frame runs two sub-steps.
        /// </summary>
        [SerializeField] private float _stepTimeSec = 1f / 120f;
        /// <summary>
        /// Gaps longer than this many seconds snap the mass to the raw position instead of
        /// simulating them.
        /// </summary>
        [SerializeField] private float _maxDeltaTime = 2f;

        // Variables to keep track of the current state of the spring-damper system
        private Vector3 _massPosition = Vector3.zero;
        private Vector3 _massVelocity = Vector3.zero;

        // Variables to keep track of the last time the spring-damper system was updated
        private float _timeRemainingFromLastUpdate;
        /// <summary>
        /// Sampled from real time, so the sub-step count ignores Time.timeScale.
        /// </summary>
        private float _lastUpdateTime;

        // Variables needed to compute interpolations during the calculations
        private SpringDamperInputs _initialInputs;
        private SpringDamperInputs _finalInputs;
        private SpringDamperInputs _lerpedInputs;
        /// <summary>
        /// Default works as an "uninitialised" marker; the first update compares against it.
        /// </summary>
        private RacingCameraState _lastFixedStepCameraState = RacingCameraState.Default;
        private Vector3 _lastFixedStepMassPosition = Vector3.zero;
        private Vector3 _lastFixedStepMassVelocity = Vector3.zero;

        private Vector3 _deltaPosition = Vector3.zero;

        public CameraSpringDamperComponent(CameraSpringDamperComponentSettings settings, IRacingCamera racingCamera) : base(settings, racingCamera) { }


        public override void UpdateCameraState(float deltaTime, ref RacingCameraState cameraState)
        {
            // Cleared first so the early-return paths report no offset.
            _deltaPosition = Vector3.zero;

            // If this is the first time we are trying to update the camera, simply initialize all the values
            if (_lastFixedStepCameraState == RacingCameraState.Default)
            {
                // The first call only seeds state and leaves cameraState untouched.
                Initialize(cameraState);
                return;
            }

            // If more time than the max delta time has passed since we updated the camera, re-init
            if (deltaTime > _maxDeltaTime)
            {
                Initialize(cameraState);
                return;
            }

            // We now need to compute how many fixed steps would have happened since the last update, with how much excess delta
            deltaTime = Time.realtimeSinceStartup - _lastUpdateTime;
            // Accumulates delta time until we reach a fixed step threshold, we use all the time in the loop below, so we can set it to zero after that
            deltaTime += _timeRemainingFromLastUpdate;
            // The incoming deltaTime was only used for the reset check; real elapsed time plus the
            // leftover drives the stepping.
            _lastUpdateTime = Time.realtimeSinceStartup;
            // Example: 0.02 s elapsed at 1/120 s gives 2 steps and about 0.0033 s left over.
            int fixedUpdateCount = Mathf.FloorToInt(deltaTime / _stepTimeSec);

            // Restore all the internal variables to the last fixed step update before doing any new computations
            _massPosition = _lastFixedStepMassPosition;
            _massVelocity = _lastFixedStepMassVelocity;

            // Inputs are blended from the last fixed step's state to this frame's, so targets
            // change gradually across sub-steps.
            _initialInputs.Set(_lastFixedStepCameraState.RawPosition, _lastFixedStepCameraState.Target.right, _lastFixedStepCameraState.Target.up, _lastFixedStepCameraState.Target.forward);
            _finalInputs.Set(cameraState.RawPosition, cameraState.Target.right, cameraState.Target.up, cameraState.Target.forward);

            // Loop through all the fixed steps which would have happened since the last camera update
            for (int i = 1; i <= fixedUpdateCount; ++i)
            {
                // Calculates a value between 0 and 1 to lerp over, based on the currently simulated step and the total delta time amount
                float lerpValue = i * _stepTimeSec / deltaTime;
                // Save the updated interpolation values into lerpedInputs
                SpringDamperInputs.Lerp(_initialInputs, _finalInputs, lerpValue, ref _lerpedInputs);
                // Update the spring-damper system using the current interpolation values
                UpdateSpringDamper(_lerpedInputs, _stepTimeSec);

                // If this is the last simulated fixed step, store the
                // state of the spring-damper system in the appropriate variables
                if (i == fixedUpdateCount)
                {
                    // Equilibrium is stored as the lerped position so the next frame's blend
                    // starts where this one's whole steps ended.
                    _lastFixedStepCameraState = cameraState;
                    _lastFixedStepCameraState.RawPosition = _lerpedInputs.EquilibriumPosition;
                    _lastFixedStepMassPosition = _massPosition;
                    _lastFixedStepMassVelocity = _massVelocity;
                }
            }

            // Calculate how much delta time is remaining after the simulation of fixed steps
            float remainingDelta = deltaTime - (fixedUpdateCount * _stepTimeSec);
            // Carried into the next frame so fractional time is not lost.
            _timeRemainingFromLastUpdate = remainingDelta;

            // Update the spring-damper system once more, but only for the remaining delta time
            UpdateSpringDamper(_finalInputs, remainingDelta);

            // Set the current position as the updated mass position of the spring-damper system
            _deltaPosition = _massPosition - cameraState.RawPosition;
            cameraState.RawPosition = _massPosition;
        }

        // Calculates the position of the spring-damper system mass
        private void UpdateSpringDamper(SpringDamperInputs inputs, float deltaTime)
        {
            Vector3 equilibriumPosition = inputs.EquilibriumPosition;
            // The offset is expressed along the target's axes so each axis gets its own stiffness.
            Vector3 deltaVec = _massPosition - equilibriumPosition;
            // We transform the delta vector into the camera forces space
            float dotX = Vector3.Dot(deltaVec, inputs.Right);
            float dotY = Vector3.Dot(deltaVec, inputs.Up);
            float dotZ = Vector3.Dot(deltaVec, inputs.Forward);

            Vector3 dir = new Vector3(dotX, dotY, dotZ);

            Vector3 scaledSpring = Vector3.Scale(_springFactor, dir);
            // Damper is used for smoothing around the equilibrium
            Vector3 scaledDamper = Vector3.Scale(_damperFactor, _massVelocity);
            // Final acceleration is the sum of spring and damper forces divided by the objects mass
            Vector3 acceleration = (scaledSpring + scaledDamper) / _cameraMass;

            // Calculates new velocity based on the previously calculated acceleration
            _massVelocity += acceleration * deltaTime;
            // Gets the new delta position using current velocity
            Vector3 velocityDelta = dir + (_massVelocity * deltaTime);
            // Finally sets the postion of the mass in world space
            _massPosition = equilibriumPosition + velocityDelta.x * inputs.Right + velocityDelta.y * inputs.Up + velocityDelta.z * inputs.Forward;
        }

        private void Initialize(in RacingCameraState racingCameraState)
        {
            _massPosition = racingCameraState.RawPosition;
            _massVelocity = Vector3.zero;
            _lastFixedStepCameraState = racingCameraState;
            _lastFixedStepMassPosition = _massPosition;
            _lastFixedStepMassVelocity = _massVelocity;
            // Restarts elapsed-time measurement so the reset gap is not simulated later.
            _lastUpdateTime = Time.realtimeSinceStartup;
        }


        public override Vector3 GetDeltaPosition(out bool enabled)
        {
            enabled = true;
            return _deltaPosition;
        }


        // Stores the inputs supplied by an update iteration which are used to smoothly interpolate between the last fixed step and the current state.
        // This prevents jerky camera motion when the frame rate differs from the fixed simulation step rate.
        private struct SpringDamperInputs
        {
            private Vector3 _equilibriumPosition;
            private Vector3 _right;
            private Vector3 _up;
            private Vector3 _forward;

            public Vector3 EquilibriumPosition => _equilibriumPosition;
            public Vector3 Right => _right;
            public Vector3 Up => _up;
            public Vector3 Forward => _forward;

            public void Set(in Vector3 equilibrium, in Vector3 right, in Vector3 up, in Vector3 forward)
            {
                _equilibriumPosition = equilibrium;
                _right = right;
                _up = up;
                _forward = forward;
            }

            public static void Lerp(SpringDamperInputs a, SpringDamperInputs b, float t, ref SpringDamperInputs result)
            {
                result._equilibriumPosition = Vector3.Lerp(a._equilibriumPosition, b._equilibriumPosition, t);
                // Slerp keeps the blended axes unit length, which the dot products in
                // UpdateSpringDamper assume.
                result._right = Vector3.Slerp(a._right, b._right, t);
                result._up = Vector3.Slerp(a._up, b._up, t);
                result._forward = Vector3.Slerp(a._forward, b._forward, t);
            }
        }
    }
}
