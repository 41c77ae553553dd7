/*
 * Keeps the last `order` samples in a ring buffer held in persistent native memory. After each new
 * sample it recomputes their average, minimum, maximum and mean absolute deviation. The timed
 * AddValue overload adds at most one sample per call, once the accumulated time reaches TimeStep.
 * ExtrapolateValue works from the two newest samples placed one TimeStep apart. Dispose must be
 * called to release the native list.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Common
{
    public struct ValueLowPassFilter : IDisposable
    {
        private bool            _isValid;
        private float           _weight;
        private float           _timeStep;
        private float           _elapsedTime;
        private UnsafeList<float>   _values;
        private float           _filteredValue;
        private float           _minValue;
        private float           _maxValue;
        private float           _deviationValue;
        private int             _previousValueIndex;
        private int             _currentValueIndex;
        private int             _order;

        /// <summary>
        /// Order must be positive: the weight is 1/order and AddValue wraps indices modulo order.
        /// </summary>
        public ValueLowPassFilter(int order,float defaultValue)
        {
            _isValid = false;
            _weight = 1.0f/ order;
            _timeStep = 0.0f;
            _elapsedTime = 0.0f;
            _values = new UnsafeList<float>(order, Allocator.Persistent);
            _filteredValue = 0.0f;
            _minValue = float.MaxValue;
            _maxValue = float.MinValue;
            _deviationValue = 0.0f;
            _previousValueIndex = 0;
            _currentValueIndex = 0;
            _order = order;
            Clear(defaultValue);
        }

        public bool                 IsValid                 => _isValid;
        public float                Weight                  => _weight;
        public float                TimeStep                { get => _timeStep; set => _timeStep = value; }
        public float                FilteredValue           => _filteredValue;
        public float                MinValue                => _minValue;
        public float                MaxValue                => _maxValue;
        public float                DeviationValue          => _deviationValue;
        
        public void Dispose()
        {
            if(_values.IsCreated)
            {
                _values.Dispose();   
            }
        }

        /// <summary>
        /// Refills exactly `order` slots, so every index from 0 to order−1 stays valid. Both
        /// indices return to 0, so extrapolation yields defaultValue until samples arrive.
        /// </summary>
        public void Clear  (float defaultValue)
        {
            _isValid = false;
            _elapsedTime = 0.0f;
            _values.Clear();
            for (var i = 0; i < _order; ++i)
            {
                _values.Add(defaultValue);
            }
            _filteredValue = defaultValue;
            _minValue = defaultValue;
            _maxValue = defaultValue;
            _deviationValue = 0.0f;
            _previousValueIndex = 0;
            _currentValueIndex = 0;
        }
        
        /// <summary>
        /// Returns false only before the first sample after Clear. Example with order 4 and samples
        /// 1, 2, 3, 6: mean 3, min 1, max 6.
        /// </summary>
        private bool TryFilterValue()
        {
            if (!IsValid)
                return false;

            var filteredValue = 0.0f;
            var minValue = float.MaxValue;
            var maxValue = float.MinValue;
            for (var i = 0; i < _order; ++i)
            {
                var value = _values[i];
                filteredValue += _weight * value;
                minValue = Mathf.Min(minValue, value);
                maxValue = Mathf.Max(maxValue, value);
            }

            _filteredValue = filteredValue;
            _minValue = minValue;
            _maxValue = maxValue;

            var deviationValue = 0.0f;
            for (var i = 0; i < _order; ++i)
            {
                // This is the mean absolute difference from the average, not a standard deviation;
                // for 1, 2, 3, 6 it is (2+1+0+3)/4 = 1.5.
                deviationValue += _weight * Mathf.Abs(filteredValue - _values[i]);
            }

            _deviationValue = deviationValue;
            return true;
        }
        
        public float ExtrapolateValue(float extrapolateTime)
        {
            // The previous sample sits at time −TimeStep and the newest at 0; Utils.IntervalLerp
            // maps extrapolateTime onto that pair.
            var valueFrom = _values[_previousValueIndex];
            var valueTo = _values[_currentValueIndex];
            var value = Utils.IntervalLerp(extrapolateTime, -_timeStep, 0f, valueFrom, valueTo);
            return value;
        }
        
        public void     AddValue  (float value)
        {
            _previousValueIndex = _currentValueIndex;
            // Wraps to overwrite the oldest sample; with order 3 the index runs 0, 1, 2, 0.
            _currentValueIndex = (_currentValueIndex + 1) % _order;
            _values[_currentValueIndex] = value;
            _isValid = true;
            TryFilterValue();
        }        
        
        public void     AddValue  (float value, float elapsedTime)
        {
            _elapsedTime += elapsedTime;
            // Leftover time carries over. With TimeStep 0.1 and calls of 0.04, the third call
            // reaches 0.12, adds a sample and keeps 0.02. A zero TimeStep samples on every call.
            if ( _elapsedTime >= _timeStep)
            {
                _elapsedTime -= _timeStep;
                AddValue(value);
            }
        }
    }
    
    
}
