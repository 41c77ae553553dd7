/*
 * Smooths a stream of Vector3 samples with an equal-weight moving average over the last Order
 * samples, stored in a ring buffer. AddValue writes the next slot and recomputes FilteredValue
 * only after the ring has wrapped once, which sets IsValid; until then FilteredValue keeps the
 * value given to Clear or to its setter. The overload that takes elapsed time drops samples until
 * TimeStep has accumulated. Serialization stores only the time step and the order, never the
 * samples.
 */
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Used for smoothing vectors in movement.
    /// </summary>
    public class Vector3LowPassFilter
    {
        /// <summary>
        /// Order is set before Clear because Clear fills the array that the Order setter allocates;
        /// order must be positive, since AddValue divides by it in a modulo.
        /// </summary>
        public Vector3LowPassFilter(int order)
        {
            Order = order;
            Clear(Vector3.zero);
        }

        public Vector3LowPassFilter(int order, Vector3 defaultValue)
        {
            Order = order;
            Clear(defaultValue);
        }

        public bool IsValid
        {
            get { return _isValid; }
        }

        public float Weight
        {
            get { return _weight; }
        }

        public float TimeStep
        {
            get { return _timeStep; }
            set { _timeStep = value; }
        }

        /// <summary>
        /// Setting the order reallocates the buffer, dropping any samples, and sets each weight to
        /// its reciprocal, for example 0.25 for order 4.
        /// </summary>
        public int Order
        {
            get { return _values.Length; }

            private set
            {
                _values = new Vector3[value];
                _weight = 1f / value;
            }
        }

        public Vector3 FilteredValue
        {
            get { return _filteredValue; }
            set { _filteredValue = value; }
        }

        /// <summary>
        /// After this, any use of Order, Clear or AddValue throws NullReferenceException.
        /// </summary>
        public void Destroy()
        {
            _values = null;
        }

        /// <summary>
        /// Writes the time step first and then the order, the same sequence both read methods
        /// expect.
        /// </summary>
        public void SerializeDescription(Drasario.Serialization.SerializationWriter writer)
        {
            writer.Write(_timeStep);
            writer.Write(Order);
        }

        public void DeserializeDescription(Drasario.Serialization.SerializationReader reader)
        {
            _timeStep = reader.ReadSingle();
            Order = reader.ReadInt32();
        }

        public void DeserializeOutdatedDescription(Drasario.Serialization.SerializationReader reader)
        {
            _timeStep = reader.ReadSingle();
            Order = reader.ReadInt32();
        }

        /// <summary>
        /// Marks the filter invalid and restarts the time accumulator, so a full ring of new
        /// samples is needed before filtering resumes.
        /// </summary>
        public void Clear(Vector3 initialValue)
        {
            _isValid = false;
            _elapsedTime = 0f;

            for (var i = 0; i < Order; ++i)
                _values[i] = initialValue;

            _currentValueIndex = 0;
            _filteredValue = initialValue;
        }

        /// <summary>
        /// Sums each stored sample times the shared weight, the plain mean of the ring.
        /// </summary>
        bool TryFilterValue()
        {
            if (!IsValid)
                return false;

            var value = Vector3.zero;

            for (var i = 0; i < Order; ++i)
                value += _weight * _values[i];

            _filteredValue = value;

            return true;
        }

        /// <summary>
        /// The index advances before writing, so with order 3 the first samples after Clear fill
        /// slots 1, 2 and then 0; landing on slot 0 sets IsValid after exactly Order samples.
        /// </summary>
        public void AddValue(Vector3 value)
        {
            _currentValueIndex = (_currentValueIndex + 1) % Order;
            _values[_currentValueIndex] = value;

            if (_currentValueIndex == 0)
                _isValid = true;

            TryFilterValue();
        }

        /// <summary>
        /// With TimeStep 0.1 and calls of 0.04, the total runs 0.04, 0.08, 0.12, so the third call
        /// adds a sample and keeps 0.02; only one sample is added per call even if several steps
        /// have passed.
        /// </summary>
        public void AddValue(Vector3 value, float elapsedTime)
        {
            _elapsedTime += elapsedTime;

            if (_elapsedTime < _timeStep)
                return;

            _elapsedTime -= _timeStep;

            AddValue(value);
        }

        bool _isValid;
        float _weight;
        float _timeStep;
        float _elapsedTime;
        Vector3 _filteredValue = Vector3.zero;
        Vector3[] _values;
        int _currentValueIndex;
    }
}
