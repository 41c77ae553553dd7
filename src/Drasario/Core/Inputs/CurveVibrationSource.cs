/*
 * Plays a vibration whose low and high amplitudes follow curves from CurveVibrationData over time.
 * Each Update lets the base class run its stop-fade timer, writes the curve amplitudes at the
 * current time into CurrentDescription, then advances the time by deltaTime scaled by both
 * pitches, wrapping when looping. IsAlive ends a non-looping source once the time passes Duration.
 */
namespace Drasario.Core.Inputs
{
    public sealed class CurveVibrationSource : IVibrationSource
    {
        public float Duration { get { return _duration; } }
        public float CurrentDuration { get { return _currentDuration; } }

        CurveVibrationData _curveVibrationData;
        float _duration;
        float _currentDuration;
        float _pitch = 1.0f;

        public CurveVibrationSource(IVibrationController controller, int indexEngine, CurveVibrationData data, float amplitudeFactor, bool isLoop) : base(controller, indexEngine, data, amplitudeFactor, isLoop)
        {
            VibrationControlDesc desc = new VibrationControlDesc(data.AmplitudeLow, -1, data.AmplitudeHigh, -1);
            CurrentDescription = desc;
            _curveVibrationData = data;
            _duration = data.Duration;
            _currentDuration = 0.0f;
        }

        public override void Destroy()
        {
            _curveVibrationData = null;
            base.Destroy();
        }

        public override void SetPitch(float pitch)
        {
            _pitch = pitch;
        }
        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            if (AmplitudeFactor == 0.0f)
            {
                CurrentDescription.SetZero();
            }
            else
            {
                // Amplitudes are sampled before time advances, so the first Update uses the curves
                // at time 0.
                CurrentDescription.Fill(_curveVibrationData.AmplitudeLow * _curveVibrationData.ComputeAmplitudeLow(_currentDuration),
                                    _curveVibrationData.AmplitudeHigh * _curveVibrationData.ComputeAmplitudeHigh(_currentDuration), AmplitudeFactor);
            }

            // Example: deltaTime 0.1 with SetPitch(2) and a data pitch of 1 advances time by 0.2.
            _currentDuration += deltaTime * _pitch * _curveVibrationData.Pitch;
            if (IsLoop() && _currentDuration >= _duration)
            {
                // Only one Duration is subtracted: with Duration 1, a time of 1.3 becomes 0.3.
                _currentDuration -= _duration;
            }
        }

        public override bool IsAlive()
        {
            return base.IsAlive() && CurrentDuration <= Duration;
        }

        public override void Reset()
        {
            _currentDuration = 0.0f;
            base.Reset();
        }
    }
}
