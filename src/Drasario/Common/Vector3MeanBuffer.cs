/*
 * Keeps a running mean of the most recent Capacity Vector3 values in a ring buffer. Add stores the
 * value, lets Count grow until it reaches Capacity, then recomputes the mean over the stored
 * values and returns it. Clear empties the buffer and resets the mean to zero.
 */
using UnityEngine;

namespace Drasario.Common
{
    public class Vector3MeanBuffer
    {
        public Vector3MeanBuffer(int capacity)
        {
            if (capacity <= 0)
                throw new System.ArgumentException("Must be greater than zero", "capacity");

            Capacity = capacity;
            _valuesBuffer = new Vector3[capacity];
        }

        public int Capacity { get; private set; }

        public int Count
        {
            get { return _count; }

            // Caches the reciprocal of the count; an empty buffer uses 1 so the mean of no values
            // stays zero instead of dividing by zero.
            private set
            {
                _count = value;
                _meanFactor = (_count == 0) ? 1f : (1f / _count);
            }
        }

        public Vector3 Mean
        {
            get { return _mean; }
        }

        public Vector3 Add(Vector3 value)
        {
            // The ring position only ever increases, and the modulo maps it back onto the buffer.
            _valuesBuffer[_ringPosition++ % Capacity] = value;

            if (Count < Capacity)
                ++Count;

            _mean = ComputeMean();

            return _mean;
        }

        /// <summary>
        /// Only the first Count slots can hold values, so zeroing them is enough to empty the
        /// buffer.
        /// </summary>
        public void Clear()
        {
            for (var i = 0; i < Count; ++i)
                _valuesBuffer[i] = new Vector3();

            _ringPosition = 0;
            Count = 0;
            _mean = new Vector3();
        }

        private Vector3 ComputeMean()
        {
            // The mean is recomputed from the whole buffer on every update
            // instead of being updated incrementally.

            var value = new Vector3();

            // With capacity 3 after five adds, the position is 5 and Count is 3, so the loop reads
            // slots 2, 0 and 1, the last three values in arrival order.
            for (var i = 0; i < Count; ++i)
                value += _valuesBuffer[(_ringPosition - Count + i) % Capacity];

            return (value * _meanFactor);
        }

        private Vector3[] _valuesBuffer;
        private int _ringPosition;
        private int _count;
        private Vector3 _mean;
        private float _meanFactor = 1f;
    }
}
