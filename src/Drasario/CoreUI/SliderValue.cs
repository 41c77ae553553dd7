/*
 * Shows a slider's value in a TextMeshPro label after a linear remap. Start subscribes to the
 * slider's onValueChanged, builds the number format and draws the label once. Each later change
 * recomputes the display value and rewrites the text. ComputeValueForSlider runs the remap
 * backwards to set the slider from a display value.
 */
using System.Text;
using Drasario.Common;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class SliderValue : MonoBehaviour
    {
        [SerializeField]
        private Slider _slider = null;

        [SerializeField]
        private TextMeshProUGUI _text = null;

        [SerializeField]
        private float _minValue = 0.0f;
        public float MinValue => _minValue;

        [SerializeField]
        private float _coefficient = 1.0f;

        [SerializeField]
        private float _additionalValue = 0.0f;

        [SerializeField]
        private float _maxValue = 1.0f;
        public float MaxValue => _maxValue;

        [SerializeField]
        private string _prefix = string.Empty;

        [SerializeField]
        private int _digitsAfterZero = 0;

        private StringBuilder _valueStringBuilder = new StringBuilder();

        private string _digitFormater = string.Empty;

        public Slider Slider => _slider;

        public void OnSliderValueChanged( float newValue )
        {
            UpdateValue();
        }

        public float ComputeValue()
        {
            // Example: _additionalValue 10, _coefficient 2 and slider value 0.5 give 11, which is
            // then clamped to [_minValue, _maxValue].
            float targetValue = _additionalValue + ( _slider.value * _coefficient );
            return Mathf.Clamp( targetValue, _minValue, _maxValue );
        }

        public void ComputeValueForSlider( float value )
        {
            float sliderValue = Mathf.Clamp( value, _minValue, _maxValue );
            // Inverse of ComputeValue: with the same settings, 11 becomes 1 after removing the
            // offset and 0.5 after dividing by 2. A zero coefficient skips the division.
            sliderValue -= _additionalValue;
            if ( _coefficient != 0.0f )
            {
                sliderValue /= _coefficient;
            }
            _slider.value = sliderValue;
        }

        private void Start()
        {
            // A missing slider or text aborts setup, so no listener is added and the label is
            // never drawn.
            if ( _slider == null )
            {
                Logger.LogError( GetType().Name, "Slider null" );
                return;
            }

            if ( _text == null )
            {
                Logger.LogError( GetType().Name, "Text null" );
                return;
            }

            _slider.onValueChanged.AddListener( OnSliderValueChanged );
            _digitFormater = ConstructDigitFormater( _digitsAfterZero );
            UpdateValue();
        }

        private void OnDestroy()
        {
            if ( _slider != null && _slider.onValueChanged != null )
            {
                _slider.onValueChanged.RemoveListener( OnSliderValueChanged );
            }

            _valueStringBuilder = null;
        }

        private string ConstructDigitFormater( int digitNumber )
        {
            StringBuilder stringResult = new StringBuilder();

            // Two digits give the custom format "0.00".
            stringResult.Append( "0." );

            for ( int i = 0; i < digitNumber; i++ )
            {
                stringResult.Append( "0" );
            }

            return stringResult.ToString();
        }

        private void UpdateValue()
        {
            float value = ComputeValue();

            // Resetting the length reuses the one builder for every update.
            _valueStringBuilder.Length = 0;

            _valueStringBuilder.Append( value.ToString( _digitFormater ) );

            // _prefix is appended after the number, e.g. 0.50 followed by "%" when _prefix is "%".
            _valueStringBuilder.Append( _prefix );

            _text.text = _valueStringBuilder.ToString();
        }
    }
}
