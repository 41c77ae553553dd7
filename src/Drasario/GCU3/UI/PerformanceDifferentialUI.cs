using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Contains values elements referenced by the gauges and chart representing calculation of two values
    /// </summary>
    public sealed class PerformanceDifferentialUI : MonoBehaviour
    {
        #region Nested classes
        private enum DeltaShowMethod
        {
            ShowDelta,
            ShowCompleteValue,
        }

        private enum ValueShowMethod
        {
            ShowPreviousValue,
            ShowNewValue,
        }
        #endregion Nested classes

        #region Public properties
        [SerializeField]
        private Color _betterColor = Color.green;

        [SerializeField]
        private Color _neutralColor = Color.white;

        [SerializeField]
        private Color _worseColor = Color.red;

        [SerializeField]
        private bool _showValueUnits = true;

        [SerializeField]
        private bool _showDeltaUnits = true;

        [SerializeField]
        private ValueShowMethod _valueShowMethod = ValueShowMethod.ShowNewValue;
        #endregion Public properties

        #region Serialized members

        [SerializeField]
        private TextMeshProUGUI _valueText = default;

        [SerializeField]
        private TextMeshProUGUI _deltaText = default;

        [SerializeField]
        private Slider _underSlider = default;

        [SerializeField]
        private Slider _topSlider = default;

        [SerializeField]
        private bool _isScore = false;

        [SerializeField]
        private bool _invertSliderWay = false;

        [SerializeField]
        private DeltaShowMethod _deltaShowMethod = DeltaShowMethod.ShowDelta;
        #endregion Serialized members

        #region Private members
        private float _minValue = 0.0f;
        private float _maxValue = 100.0f;
        #endregion Private members

        /// <summary>
        /// Initialize the min and max values from which the gauges, bar and chart are based on
        /// </summary>
        public void Initialize(float minValue, float maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        /// <summary>
        /// Method for when we are setting up a gauges or chart, we dont have anything to display now.
        /// <para>Must be called first before "SetNewValue" method </para>
        /// </summary>
        /// <param name="value">Value to set for the normal parts of the charts and gauges</param>
        /// <param name="formater">A function that transforms a value to a string value</param>
        /// <param name="scoreFormater">A function special for the specific score values that contains a different decimal precision</param>
        public void SetNeutralValue(float value, Func<float, bool, string> formater, Func<float, bool, string> scoreFormater)
        {
            //For elements like bar or chart
            if (_topSlider != null && _underSlider != null)
            {
                // InverseLerp clamps the result to 0..1, so values outside the range fill the bar
                // or leave it empty.
                float newRatio = Mathf.InverseLerp(_minValue, _maxValue, value);
                if (_invertSliderWay)
                {
                    // When inverted, a lower value fills more of the bar; for example, with range
                    // 0..100 a value of 25 gives 0.75.
                    newRatio = 1.0f - newRatio;
                }

                _topSlider.value = newRatio;
                _topSlider.image.color = _neutralColor;
                // The under slider shows only a difference, so it stays empty while there is
                // nothing to compare.
                _underSlider.value = 0.0f;
            }

            if (_isScore)
            {
                _valueText.text = scoreFormater(value, _showValueUnits);
            }
            else
            {
                _valueText.text = formater(value, _showValueUnits);
            }
            _deltaText.text = "";
        }

        /// <summary>
        /// Method for when we are computing the data. We obtain both the values.
        /// <para>Must be called after "SetNeutralValue" method</para>
        /// </summary>
        /// <param name="oldValue">Initial value compared by the new value</param>
        /// <param name="newValue">Replacement value</param>
        /// <param name="better">To make the display either green or red</param>
        /// <param name="formater">A function that transforms a value to a string value</param>
        /// <param name="differentialformater">A function that transforms the differential between the two values transformed to a string value</param>
        /// <param name="scoreFormater">A function special for all the specific score values that contains a different decimal precision</param>
        /// <param name="scoreDifferentialFormater">A function special for all the specific score differential values that contains a different decimal precision</param>
        public void SetNewValue(float oldValue, float newValue, bool better, Func<float, bool, string> formater, Func<float, bool, string> differentialformater, Func<float, bool, string> scoreFormater, Func<float, bool, string> scoreDifferentialFormater, float minDifferential, bool useRoundedValues = false)
        {
            float oldRatio = Mathf.InverseLerp(_minValue, _maxValue, oldValue);
            float newRatio = Mathf.InverseLerp(_minValue, _maxValue, newValue);
            Func<float, bool, string> valueFormater = _isScore ? scoreFormater : formater;
            Func<float, bool, string> differentialValueFormater = _isScore ? scoreDifferentialFormater : differentialformater;

            if (_invertSliderWay)
            {
                oldRatio = 1.0f - oldRatio;
                newRatio = 1.0f - newRatio;
            }

            // Rounded mode compares the displayed integers; for example, 10.4 to 10.6 gives 11 -
            // 10 = 1 instead of 0.2.
            float difference = useRoundedValues ? Mathf.Round(newValue) - Mathf.Round(oldValue) : newValue - oldValue;

            string differenceString;
            // Differences below minDifferential show no delta text, though the sliders and colours
            // still change.
            if (difference == 0.0f || Mathf.Abs(difference) < minDifferential)
            {
                differenceString = "";
            }
            else 
            {
                switch (_deltaShowMethod)
                {
                    case DeltaShowMethod.ShowDelta:
                        // "+" marks a gain in the displayed direction; with an inverted bar a drop
                        // counts as a gain. A negative value is expected to carry its own sign
                        // from the formatter.
                        if (difference >= 0.0f && !_invertSliderWay ||
                            difference < 0.0f && _invertSliderWay)
                        {
                            differenceString = "+" + differentialValueFormater(difference, _showDeltaUnits);
                        }
                        else
                        {
                            differenceString = differentialValueFormater(difference, _showDeltaUnits);
                        }
                        break;
                    case DeltaShowMethod.ShowCompleteValue:
                        differenceString = valueFormater(newValue, _showValueUnits);
                        break;
                    default:
                        differenceString = "";
                        break;
                }
            }

            //For elements like gauges
            if (_topSlider != null && _underSlider != null)
            {
                if (better)
                {
                    _underSlider.image.color = _betterColor;
                    _topSlider.image.color = _neutralColor;
                }
                else
                {
                    _underSlider.image.color = _worseColor;
                    _topSlider.image.color = _neutralColor;
                }

                // The larger ratio goes on the coloured under slider and the smaller on top, so
                // only the difference shows in colour.
                bool normalSens = difference >= 0.0f;

                //Check if its inverted otherwise normal
                if (_invertSliderWay)
                {
                    normalSens = !normalSens;
                }

                //Make the slider with its special color display the difference between two values
                if (normalSens)
                {
                    _underSlider.value = newRatio;
                    _topSlider.value = oldRatio;
                }
                else
                {
                    _underSlider.value = oldRatio;
                    _topSlider.value = newRatio;
                }
            }

            //We set the display format of the new value if present
            string newValueString = FormatValueForDisplay(oldValue, newValue, valueFormater);

            _valueText.text = newValueString;
            _deltaText.text = differenceString;

            // The delta colour comes from the caller's better flag, not from the sign of the
            // difference.
            if (better)
            {
                _deltaText.color = _betterColor;
            }
            else
            {
                _deltaText.color = _worseColor;
            }
        }

        #region Private methods

        /// <summary>
        /// Gets the string representation of "_valueText": the previous chart/bar/gauges value or the new chart/bar/gauges value
        /// </summary>
        /// <param name="oldValue">Initial part value</param>
        /// <param name="newValue">New part value</param>
        /// <param name="valueFormater">A function that transforms a value to a string</param>
        /// <returns></returns>
        private string FormatValueForDisplay(float oldValue, float newValue, Func<float, bool, string> valueFormater)
        {
            switch (_valueShowMethod)
            {
                case ValueShowMethod.ShowPreviousValue:
                    return valueFormater(oldValue, _showValueUnits);
                case ValueShowMethod.ShowNewValue:
                    return valueFormater(newValue, _showValueUnits);
                default:
                    // Any new enum member must be handled here, otherwise it throws at display
                    // time.
                    throw new NotImplementedException($"Need to implement what happens when {nameof(_valueShowMethod)} = {_valueShowMethod}!");
            }
        }
        #endregion Private methods
    }
}
