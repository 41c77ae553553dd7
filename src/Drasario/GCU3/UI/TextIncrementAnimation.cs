/*
 * Animates a number in a TextMeshPro label from its last settled value to a target over a
 * duration, shaping progress with an optional curve and formatting it with group separators plus a
 * prefix and suffix. SetValueAnimated arms a countdown timer that Update drains with unscaled
 * time, and a positive timer is what counts as animating. Start, increment, decrement and stop
 * notifications go out through inspector UnityEvents and a C# event; SetValue and
 * ForceAnimationEnd end an animation at once.
 */
using Drasario.Core;
using System;
using System.Globalization;
using Drasario.Common;
using Drasario.Common.Tools;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

namespace Drasario.GCU3.UI
{
    [UseVisualElements]
    public class TextIncrementAnimation : MonoBehaviour
    {
        #region Inspector Data
        [SerializeField]
        private float _duration = 1.0f;
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _curve = new AnimationCurve();

        [SerializeField]
        private TextMeshProUGUI _text;

        [SerializeField]
        private UnityEvent _onAnimationStarted = new UnityEvent();
        [SerializeField]
        private UnityEvent _onAnimationStoped = new UnityEvent();
        [SerializeField]
        private UnityEvent _onIncrementAnimationStarted = new UnityEvent();
        [SerializeField]
        private UnityEvent _onDecrementAnimationStarted = new UnityEvent();
        #endregion

        #region Runtime Data
        /// <summary>
        /// _startValue is the last settled value, set by SetValue and by a finished animation, and
        /// it is the base each new delta is measured from.
        /// </summary>
        private int _startValue = 0;
        private int _targetValue = 0;

        private string _suffix = string.Empty;
        private string _prefix = string.Empty;

        private float _timer = 0.0f;
        private float _animDuration = 1.0f;
        private int _delta = 0;

        private Action _animationStoppedEvent = null;

        public event Action AnimationStopped
        {
            // Removing before adding keeps a handler from being subscribed twice, so it fires once
            // per stop.
            add { _animationStoppedEvent -= value; _animationStoppedEvent += value; }
            remove { _animationStoppedEvent -= value; }
        }
        #endregion

        #region Public Interface

        public void SetValue(int value)
        {
            // Setting a value mid-animation cancels it, so listeners get the stop notification
            // they would otherwise miss.
            bool wasPreviouslyAnimated = (_timer > 0.0f);
            _startValue = value;
            _timer = 0.0f;
            SetText(_startValue);
            if (wasPreviouslyAnimated)
            {
                SendAnimationStoppedEvent();
            }
        }
        public void SetValueAnimated(int targetValue, float overrideDuration = 0f)
        {
            // A zero or negative override falls back to the inspector duration; if that is also
            // not positive, the call logs, stops and leaves the text unchanged.
            _animDuration = overrideDuration > 0f ? overrideDuration : _duration;

            if (_animDuration <= 0f)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, "Duration should by > 0");
                _timer = 0.0f;
                SendAnimationStoppedEvent();
                return;
            }

            // Example: settled at 100 with a target of 250 gives a delta of 150 and an increment
            // start event.
            _delta = targetValue - _startValue;

            if (_delta == 0f)
            {
                SendAnimationStoppedEvent();
                _timer = 0.0f;
                return;
            }

            _targetValue = targetValue;
            _timer = _animDuration;

            SendAnimationStartedEvent(_delta > 0);
        }

        public void ForceAnimationEnd()
        {
            if (_timer > 0.0f)
            {
                SetValue(_targetValue);
            }
        }

        public void SetPrefix(string prefix)
        {
            _prefix = prefix;
        }
        public void SetSuffix(string suffix)
        {
            _suffix = suffix;
        }

        public void SetTextDirty()
        {
            _text.SetAllDirty();
        }

        public bool IsAnimated()
        {
            return _timer > 0.0f;
        }
        #endregion

        #region Unity Event(s)
        private void Update()
        {
            if (_timer <= 0.0f)
            {
                return;
            }
        
            // Unscaled time keeps the count running while Time.timeScale is zero.
            _timer -= Time.unscaledDeltaTime;
        
            float value;
            if (_timer <= 0.0f)
            {
                _timer = 0.0f;
                // The last frame snaps to the exact target rather than relying on the curve
                // reaching 1.
                value = _targetValue;
            }
            else
            {
                // With a 1 s duration and 0.6 s left, progress is 0.4; a linear or empty curve
                // then yields 100 + 150 × 0.4 = 160 for the example above.
                float progress = Mathf.Clamp01((_animDuration - _timer) / _animDuration);
                if (_curve != null && _curve.length > 0)
                {
                    progress = _curve.Evaluate(progress);
                }
                value = _startValue + _delta * progress;
            }
        
            SetText(Mathf.RoundToInt(value));
        
            if (_timer <= 0.0f)
            {
                _startValue = _targetValue;
                SendAnimationStoppedEvent();
            }
        }
        private void OnDisable()
        {
            // Disabling only notifies the UnityEvent listeners; the timer is kept, so the
            // animation resumes when the component is re-enabled.
            _onAnimationStoped?.Invoke();
        }

        private void OnDestroy()
        {
            _animationStoppedEvent = null;
        }

        #endregion

        #region Private and Protected Methods
        private void SetText(int value)
        {
            // N0 adds group separators and no decimals, using the culture stored in
            // CultureInfo.DefaultThreadCurrentCulture.
            _text.text = _prefix + string.Format(CultureInfo.DefaultThreadCurrentCulture, "{0:N0}", value) + _suffix;
        }

        private void SendAnimationStartedEvent(bool increment)
        {
            _onAnimationStarted?.Invoke();
            if (increment)
            {
                _onIncrementAnimationStarted?.Invoke();
            }
            else
            {
                _onDecrementAnimationStarted?.Invoke();
            }
        }

        private void SendAnimationStoppedEvent()
        {
            _onAnimationStoped?.Invoke();
            _animationStoppedEvent?.Invoke();
        }
        #endregion
    }
}
