/*
 * A vibration asset that only stores values: a low and a high amplitude and frequency pair plus a
 * duration, set in the inspector and read through getters. The inspector slider keeps both
 * amplitudes between 0 and 1. By default it plays both at full amplitude, at frequencies of 160
 * and 320, for a duration of 0.2.
 */
using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A steady vibration of set amplitudes and frequencies for a set time.
    /// </summary>
    [CreateAssetMenu(menuName = "Drasario/Vibrations/Time vibration")]
    public class TimeVibrationData : VibrationData
    {
        [SerializeField, Range(0f, 1f)] private float _amplitudeLow = 1f;
        [SerializeField] private float _frequencyLow = 160f;
        [SerializeField, Range(0f, 1f)] private float _amplitudeHigh = 1f;
        [SerializeField] private float _frequencyHigh = 320f;
        [SerializeField] private float _duration = 0.2f;

        public float AmplitudeLow => _amplitudeLow;
        public float FrequencyLow => _frequencyLow;
        public float AmplitudeHigh => _amplitudeHigh;
        public float FrequencyHigh => _frequencyHigh;
        public float Duration => _duration;
    }
}
