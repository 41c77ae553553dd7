/*
 * A moving-average filter over a fixed ring of float3 samples, each weighted 1/order. AddValue
 * writes the next slot. Once the ring has wrapped at least once, it recomputes FilteredValue as
 * the mean of all slots. The timed AddValue overload accepts at most one sample per TimeStep of
 * accumulated time. The filter owns a persistent UnsafeList, so Dispose must be called to release
 * it.
 */
using System;
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Drasario.GCU3.Dynamics
{
    public struct Value3LowPassFilter : IDisposable
    {
        private bool _isValid;

        private float _weight;
        private float _timeStep;
        private float _elapsedTime;
        private UnsafeList<float3> _values;
        private float3 _filteredValue;
        private int _previousValueIndex;
        private int _currentValueIndex;
        private int _order;

        public Value3LowPassFilter(int order, float3 defaultValue)
        {
            _isValid = false;

            // For example, order 4 gives a weight of 0.25. Order must be at least 1, because
            // AddValue takes the index modulo order, and integer modulo by zero throws.
            _weight = 1f / order;
            _timeStep = 0f;
            _elapsedTime = 0f;
            _values = new UnsafeList<float3>(order, Allocator.Persistent);
            _filteredValue = float3.zero;
            _previousValueIndex = 0;
            _currentValueIndex = 0;
            _order = order;

            // Clear fills the list with order copies of defaultValue, so every index from 0 to
            // order-1 is readable from the start.
            Clear(defaultValue);
        }

        public bool IsValid => _isValid;
        public float Weight => _weight;
        public float TimeStep { get => _timeStep; set => _timeStep = value; }
        public float3 FilteredValue => _filteredValue;

        public void Dispose()
        {
            if (_values.IsCreated)
            {
                _values.Dispose();
            }
        }

        public void Clear(float3 defaultValue)
        {
            _isValid = false;
            _elapsedTime = 0f;
            _values.Clear();
            for(int idx = 0; idx < _order; idx ++)
            {
                _values.Add(defaultValue);
            }
            _filteredValue = defaultValue;
            _previousValueIndex = 0;
            // With both indices at 0, the first AddValue writes slot 1, not slot 0.
            _currentValueIndex = 0;
        }

        private bool TryFilterValue()
        {
            // Until the filter is valid, FilteredValue stays at the default from Clear.
            if (!IsValid)
            {
                return false;
            }

            float3 currentFilteredValue = float3.zero;
            // Once valid, every slot has been overwritten by a real sample, so no default value is
            // mixed into the average.
            for (int idx = 0; idx < _order; ++idx)
            {
                float3 currentValue = _values[idx];
                currentFilteredValue += _weight * currentValue;
            }

            _filteredValue = currentFilteredValue;

            return true;
        }

        public float3 ExtrapolateValue(float extrapolateTime)
        {
            // The previous and current raw samples are mapped onto the time interval from
            // -TimeStep to 0; the filtered value is not used.
            return Utils.IntervalLerp(extrapolateTime, -_timeStep, 0, _values[_previousValueIndex], _values[_currentValueIndex]);
        }

        public void AddValue(float3 value)
        {
            // The previous index must be captured before advancing so that ExtrapolateValue sees
            // the last two samples.
            _previousValueIndex = _currentValueIndex;
            _currentValueIndex = (_currentValueIndex + 1) % _order;
            _values[_currentValueIndex] = value;
            // Validity comes on the write that wraps to slot 0, which is the order-th call after
            // Clear. With order 3, writes go to slots 1, 2 and then 0. With order 1, the first
            // call is already valid.
            if (_currentValueIndex == 0)
            {
                _isValid = true;
            }
            TryFilterValue();
        }

        public void AddValue(float3 value, float elapsedTime)
        {
            // With the default TimeStep of 0, every call is accepted. With TimeStep 0.1 and steps
            // of 0.04, the sum reaches 0.12 on the third call, which is accepted and leaves 0.02.
            // A single 0.25 step adds only one sample and leaves 0.15, so the next call is
            // accepted as well.
            _elapsedTime += elapsedTime;
            if (_elapsedTime >= _timeStep)
            {
                _elapsedTime -= _timeStep;
                AddValue(value);
            }
        }
    }
}
