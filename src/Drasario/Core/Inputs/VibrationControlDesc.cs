using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// What one vibration asks of a motor right now: the amplitude (0 to 1) and frequency of the
    /// low and high parts. A frequency of -1 means the source gives none.
    /// </summary>
    public class VibrationControlDesc
    {
        public float AmplitudeLow { get; set; }
        public float FrequencyLow { get; set; } = -1f;
        public float AmplitudeHigh { get; set; }
        public float FrequencyHigh { get; set; } = -1f;

        public VibrationControlDesc()
        {
        }

        public VibrationControlDesc(float amplitudeLow, float frequencyLow, float amplitudeHigh, float frequencyHigh)
        {
            AmplitudeLow = amplitudeLow;
            FrequencyLow = frequencyLow;
            AmplitudeHigh = amplitudeHigh;
            FrequencyHigh = frequencyHigh;
        }

        public void SetZero()
        {
            AmplitudeLow = 0f;
            AmplitudeHigh = 0f;
        }

        /// <summary>
        /// Sets both amplitudes, scaled by the factor and kept within 0 to 1.
        /// </summary>
        public void Fill(float amplitudeLow, float amplitudeHigh, float amplitudeFactor)
        {
            AmplitudeLow = Mathf.Clamp01(amplitudeLow * amplitudeFactor);
            AmplitudeHigh = Mathf.Clamp01(amplitudeHigh * amplitudeFactor);
        }

        /// <summary>
        /// Sets amplitudes (scaled and kept within 0 to 1) and frequencies.
        /// </summary>
        public void Fill(float amplitudeLow, float frequencyLow, float amplitudeHigh, float frequencyHigh, float amplitudeFactor)
        {
            Fill(amplitudeLow, amplitudeHigh, amplitudeFactor);
            FrequencyLow = frequencyLow;
            FrequencyHigh = frequencyHigh;
        }
    }
}
