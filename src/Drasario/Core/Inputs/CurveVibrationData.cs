using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// A vibration whose low and high amplitudes follow curves over its duration (curve time in
    /// seconds, value 0 to 1, scaled by the amplitudes).
    /// </summary>
    [CreateAssetMenu(menuName = "Drasario/Vibrations/Curve vibration")]
    public class CurveVibrationData : VibrationData
    {
        [SerializeField] private string _fileName = string.Empty;
        [SerializeField, Range(0f, 1f)] private float _amplitudeLow = 1f;
        [SerializeField] private AnimationCurve _amplitudeLowCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        [SerializeField, Range(0f, 1f)] private float _amplitudeHigh = 1f;
        [SerializeField] private AnimationCurve _amplitudeHighCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
        [SerializeField] private float _duration = 1f;
        [SerializeField] private float _pitch = 1f;

        /// <summary>The name the curves were made from, for the logs.</summary>
        public string FileName => _fileName;
        public float AmplitudeLow => _amplitudeLow;
        public float AmplitudeHigh => _amplitudeHigh;
        public float Duration => _duration;
        public float Pitch => _pitch;

        public float ComputeAmplitudeLow(float time)
        {
            return _amplitudeLowCurve != null ? Mathf.Clamp01(_amplitudeLowCurve.Evaluate(time)) : 0f;
        }

        public float ComputeAmplitudeHigh(float time)
        {
            return _amplitudeHighCurve != null ? Mathf.Clamp01(_amplitudeHighCurve.Evaluate(time)) : 0f;
        }
    }
}
