/*
 * A fixed-size ring buffer of float samples that tracks the newest sample, the oldest one, and the
 * running minimum and maximum. The slot count is given directly or derived as floor(TimeInterval /
 * TimeStep), and setting any of these reallocates and clears the buffer. AddValue advances the
 * ring and writes the sample. It can also pass the difference between the new sample and the one
 * it overwrote to a nested recorder of the same size. Slots hold float.MaxValue until written,
 * which marks them as empty.
 */
using UnityEngine;

namespace Drasario.Common
{
	public class ValueRecorder
	{
		private float _timeInterval = 0f;
		private float _timeStep = 0f;

		private int _valueCount = 0;
		private float[] _values = null;

		private int _valueIndex = 0;
		private int _pastValueIndex = 0;

		private ValueRecorder _valueOffsetRecorder = null;

		private float _minValue = float.MaxValue;
		private float _maxValue = float.MinValue;
		#region Life Cycle

		public ValueRecorder(float timeInterval, float timeStep, bool recordValueOffset = false)
		{
			_timeInterval = Mathf.Max(0f, timeInterval);
			// Assigned after _timeInterval because the TimeStep setter derives the slot count from
			// it.
			TimeStep = timeStep;

			if (recordValueOffset)
			{
				// The nested recorder is built without recordValueOffset, so nesting stops at one
				// level.
				_valueOffsetRecorder = new ValueRecorder(timeInterval, timeStep);
			}
		}

		public ValueRecorder(int valueCount, bool recordValueOffset = false)
		{
			ValueCount = valueCount;

			if (recordValueOffset)
			{
				_valueOffsetRecorder = new ValueRecorder(valueCount);
			}
		}
		#endregion

		#region Accessors

		public bool IsValid
		{
			get
			{
				// The past index is the slot right after the newest, so it is filled only once the
				// ring has wrapped. With 3 slots, the adds land in slots 1, 2 and 0, and only then
				// does slot 1 hold a real sample.
				return PastValue != float.MaxValue;
			}
		}

		public float TimeInterval
		{
			get
			{
				return _timeInterval;
			}

			set
			{
				_timeInterval = Mathf.Max(0f, value);
				// For example, an interval of 1 with a step of 0.25 gives 4 slots.
				int valueCount = (int)Mathf.Floor(_timeInterval / _timeStep);
				InitializeValues(valueCount);
			}
		}

		public float TimeStep
		{
			get
			{
				return _timeStep;
			}

			set
			{
				// The lower bound of Constants.Epsilon keeps the interval division finite.
				_timeStep = Mathf.Max(Constants.Epsilon, value);
				int valueCount = (int)Mathf.Floor(_timeInterval / _timeStep);
				InitializeValues(valueCount);
			}
		}

		public int ValueCount
		{
			get
			{
				return _valueCount;
			}

			set
			{
				InitializeValues(value);
			}
		}

		public float Value
		{
			get
			{
				return _values[_valueIndex];
			}
		}

		public float PastValue
		{
			get
			{
				return _values[_pastValueIndex];
			}
		}

		public float MinValue
		{
			get
			{
				return _minValue;
			}
		}

		public float MaxValue
		{
			get
			{
				return _maxValue;
			}
		}

		public float ValueOffset
		{
			get
			{
				return _maxValue - _minValue;
			}
		}

		[ShowSubObjects]
		public ValueRecorder ValueOffsetRecorder
		{
			get
			{
				return _valueOffsetRecorder;
			}
		}
		#endregion

		#region Public/Destroy functions

		public void Destroy()
		{
			_values = null;
		}
		#endregion

		#region Private functions

		private void InitializeValues(int valueCount)
		{
			_valueCount = valueCount;
			_values = new float[valueCount];
			Clear();
		}

		private float ComputeMinValue()
		{
			float minValue = float.MaxValue;
			for (int i = 0; i < _valueCount; i++)
			{
				minValue = Mathf.Min(minValue, _values[i]);
			}
			return minValue;
		}

		private float ComputeMaxValue()
		{
			float maxValue = float.MinValue;
			for (int i = 0; i < _valueCount; i++)
			{
				maxValue = Mathf.Max(maxValue, _values[i]);
			}
			return maxValue;
		}

		#endregion

		public void Clear()
		{
			for (int i = 0; i < _valueCount; i++)
			{
				// float.MaxValue marks unwritten slots, and both IsValid and AddValue's offset
				// check rely on it.
				_values[i] = float.MaxValue;
			}

			_valueIndex = 0;
			_pastValueIndex = 0;

			_minValue = float.MaxValue;
			_maxValue = float.MinValue;
		}

		public void AddValue(float value)
		{
			// The index advances before the write, so the first sample lands in slot 1. AddValue
			// needs at least one slot, or the modulo divides by zero.
			_valueIndex = (_valueIndex + 1) % _valueCount;
			_pastValueIndex = (_valueIndex + 1) % _valueCount;

			float pastValue = _values[_valueIndex];
			_values[_valueIndex] = value;

			// Update value offset recorder.
			if (_valueOffsetRecorder != null && pastValue != float.MaxValue)
			{
				// Record the increment between the current value and the value it replaces.
				_valueOffsetRecorder.AddValue(value - pastValue);
			}

			// Fast updates of _minValue and _maxValue to avoid nearly all ComputeMinValue and ComputeMaxValue recalls.
			_minValue = Mathf.Min(_minValue, value);
			_maxValue = Mathf.Max(_maxValue, value);

			// Update value range.
			if (IsValid)
			{
				// A rescan is needed only when the overwritten sample was the extreme. The new
				// sample has already been folded in, so the rescan sees it.
				if (pastValue == _minValue)
				{
					_minValue = ComputeMinValue();
				}

				if (pastValue == _maxValue)
				{
					_maxValue = ComputeMaxValue();
				}
			}
		}

		public float GetVariation()
		{
			if (!IsValid)
			{
				return 1f;
			}

			// This is the range relative to the newest sample: min 8, max 12 and newest 10 give
			// 0.4. A newest value of 0 yields infinity or NaN.
			return (_maxValue - _minValue) / Value;
		}

		public bool TryGetAsymptoticValue(out float asymptoticValue)
		{
			if (_valueOffsetRecorder == null)
			{
				asymptoticValue = -1f;
				return false;
			}

			asymptoticValue = 0f;
			return true;
		}
	}
}
