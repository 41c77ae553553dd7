/*
 * Holds a value steady for a set time after it changes, so further changes are ignored until that
 * window ends. GetFilteredValue starts a window when a new value differs from the last returned
 * one and returns the held value while the window runs. Update counts the window down with the
 * caller's delta time, and IsLimiterUsed reports whether a different value was suppressed in the
 * current window.
 */
using System;

namespace Drasario.CoreUI.Tools
{
    public class ValueFluctuationLimiter<t_Value> where t_Value : struct, IEquatable<t_Value>
    {
        private float _limiterDuration = 0f;
        private float _timer = 0f;
        private t_Value _lastReturnedValue = default;
        private bool _limiterUsed = false;

        public ValueFluctuationLimiter(float limiterDuration)
        {
            _limiterDuration = limiterDuration;
        }

        public void Update(float deltaTime)
        {
            // Nothing counts down unless the caller invokes Update; without it a window never
            // ends.
            if(_timer > 0f)
            {
                _timer -= deltaTime;
                if(_timer <= 0f)
                {
                    _timer = 0f;
                    _limiterUsed = false;
                }
            }
        }

        public bool IsLimiterUsed()
        {
            return _limiterUsed && _timer > 0f;
        }

        public t_Value GetFilteredValue(t_Value newValue)
        {
            // A duration of zero or less turns the limiter off and passes every value through
            // unchanged.
            if(_limiterDuration <= 0f)
            {
                return newValue;
            }

            if(_timer <= 0f)
            {
                // Example with 0.5 s: 1 after the default 0 is returned and opens a window; 2 at
                // 0.2 s returns 1 and marks the limiter used; once Update brings the timer to 0, 2
                // is returned and opens a new window.
                if(!newValue.Equals(_lastReturnedValue))
                {
                    _timer = _limiterDuration;
                }
                _lastReturnedValue = newValue;
                return newValue;
            }
            else
            {
                if (!newValue.Equals(_lastReturnedValue))
                {
                    _limiterUsed = true;
                }
                return _lastReturnedValue;
            }
        }
    }
}
