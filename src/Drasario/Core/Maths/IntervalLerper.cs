/*
 * Serializable pair of an input interval and the outputs at its two ends, editable in the
 * inspector and applied with one call. The mapping is delegated to the IntervalLerp extension on
 * float. It receives the stored values in this order: min input, max input, output at min, output
 * at max.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Core.Maths
{
    [System.Serializable]
    public class IntervalLerper
    {
        [Header("Internal Value")]
        [SerializeField] private float _intervalMinValue;
        [SerializeField] private float _intervalMaxValue = 1.0f;

        public float IntervalMinValue => _intervalMinValue;
        public float OutputAtMinValue => _outputAtMinValue;

        public float IntervalMaxValue => _intervalMaxValue;
        public float OutputAtMaxValue => _outputAtMaxValue;

        [Header("Output Value")]
        [SerializeField] private float _outputAtMinValue;
        [SerializeField] private float _outputAtMaxValue = 1.0f;

        /// <summary>
        /// Keeps the field defaults: an interval from 0 to 1 with outputs 0 and 1.
        /// </summary>
        public IntervalLerper()
        {
        }
        
        public IntervalLerper(float intervalMinValue, float intervalMaxValue, float outputAtMinValue, float outputAtMaxValue)
        {
            _intervalMinValue = intervalMinValue;
            _intervalMaxValue = intervalMaxValue;
            _outputAtMinValue = outputAtMinValue;
            _outputAtMaxValue = outputAtMaxValue;
        }

        public float ComputeIntervalLerpValue(float value) => value.IntervalLerp(_intervalMinValue, _intervalMaxValue, _outputAtMinValue, _outputAtMaxValue);
    }
}
