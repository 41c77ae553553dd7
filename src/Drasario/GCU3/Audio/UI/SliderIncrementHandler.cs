/*
 * Turns a sibling Slider's value changes into separate increment and decrement UnityEvents. Awake
 * caches the slider and its starting value, and OnEnable and OnDisable add and remove the
 * listener. OnValueChanged compares each new value with the last one seen.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Drasario.GCU3.Audio.UI
{
    [RequireComponent(typeof(Slider))]
    public sealed class SliderIncrementHandler : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent _onIncrement = new UnityEvent();
        [SerializeField]
        private UnityEvent _onDecrement = new UnityEvent();

        private Slider _slider;
        private float _lastValue;

        private void OnValueChanged(float newValue)
        {
            // Only a strictly smaller value counts as a decrement; an equal value fires
            // _onIncrement. For example, 0.5 to 0.3 decrements, while 0.3 to 0.3 increments.
            if (newValue < _lastValue)
            {
                _onDecrement?.Invoke();
            }
            else
            {
                _onIncrement?.Invoke();
            }
            _lastValue = newValue;
        }

        #region mono behaviour

        private void Awake()
        {
            _slider = gameObject.GetComponent<Slider>();
            if (_slider != null)
            {
                // Seeds the comparison so the first change is judged against the starting value.
                _lastValue = _slider.value;
            }
        }

        private void OnEnable()
        {
            if (_slider == null)
            {
                // Without a slider nothing is hooked, and this error is logged each time the
                // component is enabled.
                IDrasarioLogger.LogError<GCU3Tags.UI>("_slider is null.");
                return;
            }
            // _lastValue is not refreshed on enable, so the next change is compared with the value
            // seen before the component was disabled.
            _slider.onValueChanged.AddListener(OnValueChanged);
        }

        private void OnDisable()
        {
            if (_slider != null)
            {
                _slider.onValueChanged.RemoveListener(OnValueChanged);
            }
        }

        #endregion
    }
}
