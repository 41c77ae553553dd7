/*
 * Plays a fixed vibration for a set Duration, using the amplitudes and frequencies from
 * TimeVibrationData. Update adds up elapsed time, and IsAlive turns false once that time reaches
 * Duration.
 */
namespace Drasario.Core.Inputs
{
	public sealed class TimeVibrationSource : IVibrationSource
    {
        public float Duration { get { return _duration; } }
        public float CurrentDuration { get { return _currentDuration; } }

        float _duration;
        float _currentDuration;

        public TimeVibrationSource(IVibrationController controller, int indexEngine, TimeVibrationData data, float amplitudeFactor, bool isLoop) : base(controller, indexEngine, data, amplitudeFactor, isLoop)
        {
            VibrationControlDesc desc = new VibrationControlDesc(data.AmplitudeLow, 
                    data.FrequencyLow, data.AmplitudeHigh, data.FrequencyHigh);
            CurrentDescription = desc;

            _duration = data.Duration;
            _currentDuration = 0.0f;
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);
            // Time only grows here and no pitch is applied, because SetPitch is not overridden.
            _currentDuration += deltaTime;
        }

        public override bool IsAlive()
        {
            // This is checked before the base kill flag, so a source at or past Duration is dead
            // even if it was never killed.
            if (Duration <= CurrentDuration)
            {
                return false;
            }
            return base.IsAlive();
        }

        public override void Reset()
        {
            _currentDuration = 0.0f;
        }
    }
}
