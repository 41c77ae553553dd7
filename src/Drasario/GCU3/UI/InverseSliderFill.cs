/*
 * Sets an image's fill amount to the inverse of a slider's normalized value, so the image empties
 * as the slider fills. It subscribes and applies the current value in Start, and unsubscribes on
 * destroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public class InverseSliderFill : MonoBehaviour
    {
        private void Start()
        {
            if (_slider != null)
            {
                _slider.onValueChanged.AddListener(UpdateFillAmount);
                UpdateFillAmount(_slider.value);
            }
        }

        private void UpdateFillAmount(float value)
        {
            if (_targetImage == null)
            {
                return;
            }

            // A zero or negative range would divide by zero or invert the ratio, so the fill is
            // set to 0 instead.
            float sliderRange = (_slider.maxValue - _slider.minValue);

            if (sliderRange <= 0)
            {
                _targetImage.fillAmount = 0;
                return;
            }

            // With min 0, max 10 and value 3, the normalized value is 0.3 and the fill becomes
            // 0.7.
            float normalizedValue = (value - _slider.minValue) / sliderRange;

            // Inverse le fill amount
            _targetImage.fillAmount = 1 - normalizedValue;
        }

        private void OnDestroy()
        {
            if (_slider != null)
                _slider.onValueChanged.RemoveListener(UpdateFillAmount);
        }

        [Header("References")]
        [SerializeField] private Slider _slider;
        [SerializeField] private Image _targetImage;
    }
}
