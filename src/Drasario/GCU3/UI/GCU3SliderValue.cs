/*
 * Shows a slider's position as a mapped number in a text label and passes that number to
 * subscribers of ValueModified. The number is _additionalValue plus the slider value times
 * _coefficient, clamped to [_minValue, _maxValue]. It is printed with a digit format built in
 * Start, followed by _suffix. Start must pass both null checks, or no listener is registered and
 * the format is never built. ComputeNormalizedValueForSlider runs the mapping in reverse to move
 * the slider to a given fraction.
 */
using System;
using Drasario.Common;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Serialization;

namespace Drasario.GCU3.UI
{
    public class GCU3SliderValue : MonoBehaviour
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private TextMeshProUGUI _text;

        [SerializeField] private float _minValue;
        [SerializeField] private float _coefficient = 1;
        [SerializeField] private float _additionalValue;
        [SerializeField] private float _maxValue = 1;
        /// <summary>
        /// Text appended after the number; FormerlySerializedAs lets Unity load values saved under
        /// the field name "_prefix".
        /// </summary>
        [SerializeField, FormerlySerializedAs("_prefix")]
        private string _suffix;
        [SerializeField] private int _digitsAfterZero;

        private Action<float> _valueModified;
        private StringBuilder _valueStringBuilder = new();
        private string _digitFormat = string.Empty;

        /// <summary>
        /// Removing before adding means a handler subscribed twice still runs once per change.
        /// </summary>
        public event Action<float> ValueModified
        {
            add
            {
                _valueModified -= value;
                _valueModified += value;
            }
            remove
            {
                _valueModified -= value;
            }
        }

        public Slider Slider => _slider;
        public float MinValue => _minValue;
        public float MaxValue => _maxValue;

        /// <summary>
        /// The label is refreshed before subscribers hear the same clamped value.
        /// </summary>
        private void OnSliderValueChanged(float newValue)
        {
            UpdateValue();
            _valueModified?.Invoke(ComputeValue());
        }

        #region MonoBehavior Methods

        private void Start()
        {
            if (_slider == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Slider null");
                return;
            }

            if (_text == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Text null");
                return;
            }

            _slider.onValueChanged.AddListener(OnSliderValueChanged);
            _digitFormat = ConstructDigitFormat(_digitsAfterZero);
            UpdateValue();
        }

        private void OnDestroy()
        {
            if (_slider != null && _slider.onValueChanged != null)
            {
                _slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            }

            _valueStringBuilder = null;
        }

        #endregion

        /// <summary>
        /// Divides by _maxValue, not by the range: with min 10, max 50 and a computed value 30 the
        /// result is 0.6.
        /// </summary>
        public float ComputeNormalizedValue() => ComputeValue() / _maxValue;

        /// <summary>
        /// Inverse of ComputeValue that writes to the slider instead of returning. With max 100,
        /// additional 10, coefficient 2 and input 0.5: clamp(50) gives 50, minus 10 gives 40,
        /// divided by 2 gives a slider value of 20. A zero coefficient skips the division.
        /// </summary>
        public void ComputeNormalizedValueForSlider(float normalizedValue)
        {
            float value = Mathf.Clamp(normalizedValue * _maxValue, _minValue, _maxValue);
            value -= _additionalValue;
            if (_coefficient != 0)
                value /= _coefficient;

            _slider.value = value;
        }

        private float ComputeValue()
        {
            // Example: additional 10, slider 0.5, coefficient 100 gives 60 before clamping.
            var value = _additionalValue + _slider.value * _coefficient;
            return Mathf.Clamp(value, _minValue, _maxValue);
        }

        /// <summary>
        /// Builds a custom numeric format; digitNumber 2 gives "0.00", so 3.14159 prints as "3.14".
        /// </summary>
        private string ConstructDigitFormat(int digitNumber)
        {
            StringBuilder stringBuilder = new();
            stringBuilder.Append("0.");
            for (int i = 0; i < digitNumber; i++)
            {
                stringBuilder.Append("0");
            }

            return stringBuilder.ToString();
        }

        private void UpdateValue()
        {
            var value = ComputeValue();
            // Resetting Length reuses the same builder on each update; _text is used unchecked, so
            // this relies on Start having passed its null checks.
            _valueStringBuilder.Length = 0;
            _valueStringBuilder.Append(value.ToString(_digitFormat));
            _valueStringBuilder.Append(_suffix);

            _text.text = _valueStringBuilder.ToString();
        }
    }
}
