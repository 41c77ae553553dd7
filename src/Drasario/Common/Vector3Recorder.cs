/*
 * Keeps a ring of the most recent Vector3 samples and, after each addition, recomputes the average
 * and per-component minimum and maximum over the whole buffer. The slot count is given directly or
 * derived as floor(interval / step), and any change of size discards the samples held.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class Vector3Recorder
    {
        // TIME BASED RECORDING

        public Vector3Recorder(float timeInterval, float timeStep)
        {
            // The interval is set on the field first so that the TimeStep setter sizes the buffer
            // from both values; interval 1 and step 0.25 give 4 slots.
            _timeInterval = Mathf.Max(0, timeInterval);
            TimeStep = timeStep;
        }

        // VALUE BASED RECORDING

        public Vector3Recorder(int valueCount)
        {
            ValueCount = valueCount;
        }

        public bool IsValid
        {
            // True once as many values as there are slots have been added since the last resize or
            // Clear.
            get { return _addedValueCount >= _valueCount; }
        }

        public float TimeInterval
        {
            get { return _timeInterval; }
            set
            {
                _timeInterval = Mathf.Max(0, value);
                int valueCount = (int)Mathf.Floor(_timeInterval / _timeStep);
                InitializeValues(valueCount);
            }
        }

        public float TimeStep
        {
            get { return _timeStep; }
            set
            {
                // Clamped to Constants.Epsilon so that the division below never divides by zero.
                _timeStep = Mathf.Max(Constants.Epsilon, value);
                int valueCount = (int)Mathf.Floor(_timeInterval / _timeStep);
                InitializeValues(valueCount);
            }
        }

        public int ValueCount
        {
            get { return _valueCount; }
            set { InitializeValues(value); }
        }

        public Vector3 Value
        {
            // AddValue advances the index before writing, so the first value lands in slot 1 and
            // slot 0 is reached only after wrapping.
            get { return _values[_valueIndex]; }
        }

        public Vector3 OldestValue
        {
            // The slot after the newest, which the next AddValue overwrites; it stays zero until
            // the ring has been filled once.
            get { return _values[_oldestValueIndex]; }
        }

        public Vector3 AverageValue
        {
            get { return _averageValue; }
        }

        public Vector3 MinValue
        {
            get { return _minValue; }
        }

        public Vector3 MaxValue
        {
            get { return _maxValue; }
        }

        public void Destroy()
        {
            _values = null;
        }

        private void InitializeValues(int valueCount)
        {
            _valueCount = valueCount;
            _values = new Vector3[valueCount];

            Clear();
        }

        public void Clear()
        {
            for (int i = 0; i < _valueCount; ++i)
            {
                _values[i] = Vector3.zero;
            }

            _valueIndex = 0;
            _oldestValueIndex = 0;
            _addedValueCount = 0;
            _minValue = Vector3.zero;
            _maxValue = Vector3.zero;
        }

        private void UpdateValues()
        {
            _averageValue = Vector3.zero;
            _minValue = Vector3.positiveInfinity;
            _maxValue = Vector3.negativeInfinity;

            // Every slot counts, including unfilled zeros: 4 slots holding one value (4, 0, 0)
            // give an average of (1, 0, 0) and a minimum x of 0.
            for (int i = 0; i < _valueCount; ++i)
            {
                Vector3 value = _values[i];

                _averageValue += value;

                _minValue = Vector3.Min(_minValue, value);
                _maxValue = Vector3.Max(value, _maxValue);
            }

            _averageValue /= _valueCount;
        }

        public void AddValue(Vector3 value)
        {
            _valueIndex = (_valueIndex + 1) % _valueCount;
            _oldestValueIndex = (_valueIndex + 1) % _valueCount;
            _values[_valueIndex] = value;

            if (_addedValueCount < _valueCount)
            {
                ++_addedValueCount;
            }

            UpdateValues();
        }

        public Vector3 GetPreviousValue(int index)
        {
            // Counts back from the newest value (0 is Value) and wraps once. With 4 slots, the
            // newest in slot 1 and index 3, it returns slot 2; index must stay below the slot
            // count.
            index = _valueIndex - index;

            if (index < 0)
            {
                index += _valueCount;
            }

            return _values[index];
        }

        private float _timeInterval;
        private float _timeStep;

        private int _valueCount;
        private Vector3[] _values;

        private int _valueIndex;
        private int _oldestValueIndex;
        private int _addedValueCount;

        private Vector3 _averageValue = Vector3.zero;

        private Vector3 _minValue = Vector3.zero;
        private Vector3 _maxValue = Vector3.zero;
    }
}
