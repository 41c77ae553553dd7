/*
 * Sends slider changes to the audio volume of one volume type, as the slider value divided by its
 * maximum. The listener exists only while the component is enabled, so changes made while it is
 * disabled are not applied.
 */
using UnityEngine;
using UnityEngine.UI;
using Drasario.GCU3.Audio;

namespace Drasario.GCU3.UI
{
    public class SliderVolumeApplier : MonoBehaviour
    {
        [SerializeField] private Slider _slider;
        [SerializeField] private GCU3AudioDefines.VolumeType _volumeType;

        private void OnValueChanged(float value)
        {
            // The minimum is not subtracted: with max 10, value 7 gives 0.7.
            var normalizedVolumeValue = value / _slider.maxValue;
            GCU3AudioDefines.TryApplyVolume(in _volumeType, in normalizedVolumeValue);
        }

        private void OnEnable()
        {
            if (_slider != null)
            {
                // Enabling does not apply the current value; only later changes reach the audio
                // code.
                _slider.onValueChanged.AddListener(OnValueChanged);
            }
        }

        private void OnDisable()
        {
            if (_slider != null)
            {
                _slider.onValueChanged.RemoveListener(OnValueChanged);
            }
        }
    }
}
