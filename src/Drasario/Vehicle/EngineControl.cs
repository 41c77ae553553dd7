/*
 * Models the throttle: SetControlFromInput sets the pedal and the target, and Update moves
 * Position toward the target at a rate limited by a speed-dependent pedal-pressing-time curve from
 * ApplyData. At or below the idle position the target is applied at once, and ClampPosition keeps
 * the result between IdlePosition and 1.
 */
using Unity.Mathematics;
using Drasario.Common;
using Drasario.DOTS;

namespace Drasario.Vehicle
{
    public struct EngineControl
    {
        private float _position;
        public float Position { get => _position;
            set => _position = value;
        }

        private float _targetPosition;
        public float TargetPosition { get => _targetPosition;
            set => _targetPosition = value;
        }

        private float _idlePosition;
        public float IdlePosition { get => _idlePosition;
            internal set => _idlePosition = math.clamp(value, 0.0f, 1.0f);
        }

        private NativeCurve _pedalPressingTimeCurve;

        private float _pedalPosition;
        public float PedalPosition { get => _pedalPosition;
            internal set => _pedalPosition = value;
        }

        /// <summary>
        /// Pressed means above the idle position, not above zero.
        /// </summary>
        public bool IsPedalPressed => _pedalPosition > _idlePosition;

        internal void Init()
        {
            _position = 0.0f;
            _targetPosition = 0.0f;
            _pedalPosition = 0.0f;
        }

        internal void ApplyData(NativeCurve pedalPressingTimeCurve)
        {
            _pedalPressingTimeCurve = pedalPressingTimeCurve;
        }

        internal void ResetPosition()
        {
            _position = 0.0f;
        }

        internal void Reset()
        {
            _position = 0.0f;
            _targetPosition = 0.0f;
            _pedalPosition = 0.0f;
        }

        internal void SetControlFromInput(float pedalInputPosition)
        {
            _pedalPosition = pedalInputPosition;
            _targetPosition = pedalInputPosition;
        }

        internal void Update(float deltaTime, float longitudinalVelocity)
        {
            // Only a target above idle is rate-limited; releasing to idle or below takes effect in
            // one step.
            if (_targetPosition > _idlePosition)
            {
                float absLongitudinalVelocityInKmph = math.abs(longitudinalVelocity * Constants.MpsToKmph);
                float pedalPressingTime = _pedalPressingTimeCurve.Evaluate(absLongitudinalVelocityInKmph);
                float pedalPressingSpeed = pedalPressingTime > Constants.Epsilon ? 1.0f / pedalPressingTime : 0.0f;
                float maximumPedalPressingSpeed = math.abs(_targetPosition - _position) / deltaTime;
                // The ratio is the step allowed by the pressing speed divided by the remaining
                // gap, so the position moves at most dt divided by the pressing time. With a 0.5 s
                // pressing time, dt of 0.02, position 0.2 and target 1, the step is 0.04 and the
                // ratio 0.05, giving 0.24.
                float speedRatio = maximumPedalPressingSpeed > Constants.Epsilon ? pedalPressingSpeed / maximumPedalPressingSpeed : 1.0f;

                speedRatio = math.clamp(speedRatio, 0.0f, 1.0f);
                _position = math.lerp(_position, _targetPosition, speedRatio);
            }
            else
            {
                _position = _targetPosition;
            }
        }

        internal void ClampPosition()
        {
            _position = math.clamp(_position, _idlePosition, 1.0f);
        }
    }
}
