/*
 * Fixed-size circular store of the most recent values, whose mean a subclass computes. Add
 * overwrites the oldest slot, advances the write index modulo the length and recomputes Mean
 * through ComputeMean. The indexer counts backwards from the newest value. Subclasses read Buffer,
 * FilledCells and BufferIndex to know which slots hold data.
 */
using Drasario.Common;
using System;
using UnityEngine;

namespace Drasario.Common.RingBufferInternals
{
    public abstract class RingBuffer<t_type>
    {
        private int _length;
        /// <summary>
        /// Next slot to write; the newest value sits just before it.
        /// </summary>
        private int _bufferIndex;
        private t_type[] _buffer;
        private float _mean;
        private int _filledCells; // Number of used cells

        public int Length
        {
            get => _length;
        }
        public float Mean
        {
            get => _mean;
            protected set => _mean = value;
        }

        /// <summary>
        /// Use indices, this way :
        /// Last element = 0
        /// Second To Last = 1
        /// Third To Last = 2
        /// Etc...
        /// </summary>
        /// <exception cref="IndexOutOfRangeException"></exception>
        public t_type this[int index]
        {
            get
            {
                // Bounds are checked against capacity, not FilledCells, so before the buffer is
                // full an index past the written values returns default(t_type) from an unwritten
                // slot.
                if (_length == 0)
                    throw new IndexOutOfRangeException($"Cannot access index {index}. Buffer is empty");
                else if (index >= _length)
                    throw new IndexOutOfRangeException($"Cannot access index {index}. Buffer size is {_length}");
                var translatedIndex = InternalIndex(index);
                return _buffer[translatedIndex];
            }
            set
            {
                if (_length == 0)
                    throw new IndexOutOfRangeException($"Cannot access index {index}. Buffer is empty");
                else if (index >= _length)
                    throw new IndexOutOfRangeException($"Cannot access index {index}. Buffer size is {_length}");
                var translatedIndex = InternalIndex(index);
                _buffer[translatedIndex] = value;
            }
        }
        protected t_type[] Buffer => _buffer;
        protected int FilledCells => _filledCells;
        protected int BufferIndex => _bufferIndex;

        public RingBuffer(int length)
        {
            _length = length;
            _buffer = new t_type[length];
            _bufferIndex = 0;
            _filledCells = 0;
        }
        public void Reset()
        {
            // A fresh array drops the old values, so every slot reads as default again.
            _buffer = new t_type[_length];
            _mean = 0;
            _bufferIndex = 0;
            _filledCells = 0;
        }
        public void Add(t_type value)
        {
            _buffer[_bufferIndex] = value;

            _bufferIndex = (_bufferIndex + 1) % _length;
            // Saturates at capacity: with length 4, a fifth Add keeps FilledCells at 4.
            _filledCells = Mathf.Min(_filledCells + 1, _length);

            _mean = ComputeMean();
        }

        private int InternalIndex(int index)
        {
            // With length 4 after six adds (v1..v6), BufferIndex is 2. Index 0 maps to 1, which
            // holds v6, and index 2 maps to -1, wrapped to 3, which holds v4.
            var translatedIndex = _bufferIndex - 1 - index;
            if (translatedIndex < 0)
                translatedIndex += _length;
            return translatedIndex;
        }
        protected abstract float ComputeMean();
    }
}
