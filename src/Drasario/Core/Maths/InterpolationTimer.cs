/*
 * Moves a value between 0 and 1 over a set time, upward when the way flag is true and downward
 * when it is false. Start sets the remaining time from the current value, so a reversal partway
 * through takes only the share of time left. Update, called once per frame, counts that time down
 * with Time.deltaTime and recomputes the value. The timer counts as active only while time
 * remains.
 */
using UnityEngine;

namespace Drasario.Core.Maths
{
	public class InterpolationTimer
	{
		protected bool _way = true;

		protected float _timer;
		protected float _invTotaltime;
		protected float _totalTime;
		protected float _value;

		public void Clear()
		{
			_timer = 0;
			_value = 0;
		}

		public void ForceValueBegin()
		{
			_timer = 0;
			_value = 0;
		}

		public void ForceValueEnd()
		{
			_timer = 0;
			_value = 1;
		}

		public bool GetWay()
		{
			return _way;
		}

		public void Start(float totalTime, bool way)
		{
			_way = way;
			if(_way)
			{
				// Remaining time covers only the distance still to go. At value 0.25 with
				// totalTime 2, the timer becomes 1.5 and Update resumes from 0.25 instead of
				// restarting at 0.
				_timer = (1.0f - _value) * totalTime;
				if(_timer <= 0.0f)
				{
					_value = 1.0f;
					return;
				}
			}
			else
			{
				_timer = _value * totalTime;
				if(_timer <= 0.0f)
				{
					_value = 0.0f;
					return;
				}
			}
			
			_totalTime = totalTime;
			if(_totalTime > 0.0f)
			{
				_invTotaltime = 1.0f / _totalTime;
			}
			else
			{
				_invTotaltime = 1.0f;
			}
		}

		public void Update()
		{
			if(!IsActive())
			{
				return;
			}
			_timer -= Time.deltaTime;	
			if(_timer < 0.0f)
			{
				_timer = 0.0f;
			}
			if(_way )
			{
				_value = 1.0f - _timer * _invTotaltime;
			}
			else
			{
				_value = _timer * _invTotaltime;
			}

			_value = Mathf.Clamp(_value, 0.0f, 1.0f);
		}

		public float GetValue()
		{
			return _value;
		}

		public bool IsActive()
		{
			return _timer > 0.0f;
		}
			
		public bool IsFadingIn()
		{
			return IsActive() && _way == true;
		}
		public bool IsFadingOut()
		{
			return IsActive() && _way == false;
		}

		public bool IsFadedIn()
		{
			return !IsActive() && GetValue() >= 1.0f;
		}

		public bool IsFadedOut()
		{
			return !IsActive() && GetValue() <= 0.0f;
		}
	}
}
