/*
 * Audio options panel that maps six volume settings, three general and three for races, to
 * sliders. Initialize reads the saved volumes into the sliders. OnDisable reads the sliders back
 * as normalized values, stores all six in one SetVolumes call and saves. It then releases the save
 * references, so the next enable reloads them.
 */
using Drasario.GCU3.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed partial class OptionPanelAudio : IOptionPanel
    {
        [SerializeField]
        private GCU3SliderValue _soundVolume3DSliderValue = default;
        [SerializeField]
        private GCU3SliderValue _soundVolumeUISliderValue = default;
        [SerializeField]
        private GCU3SliderValue _musicVolumeSliderValue = default;
        [SerializeField]
        private GCU3SliderValue _raceSoundVolume3DSliderValue = default;
        [SerializeField]
        private GCU3SliderValue _raceSoundVolumeUISliderValue = default;
        [SerializeField]
        private GCU3SliderValue _raceMusicVolumeSliderValue = default;

        /// <summary>
        /// Obtained in Initialize and cleared in OnDisable, so it is only set while the panel is
        /// enabled.
        /// </summary>
        private GCU3AudioSaveData _audioSaveData = default;

        #region IOptionPanel

        protected override void Initialize()
        {
            _optionsSaveModule = TrueSingleton<GCU3.Save.GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();

            _audioSaveData = _optionsSaveModule.OptionsSaveData.AudioSaveData;

            // Each slider gets the saved value of its own channel.
            _soundVolume3DSliderValue.ComputeNormalizedValueForSlider(_audioSaveData.SoundVolume3D);
            _soundVolumeUISliderValue.ComputeNormalizedValueForSlider(_audioSaveData.SoundVolumeUI);
            _musicVolumeSliderValue.ComputeNormalizedValueForSlider(_audioSaveData.MusicVolume);
            _raceSoundVolume3DSliderValue.ComputeNormalizedValueForSlider(_audioSaveData.RaceSoundVolume3D);
            _raceSoundVolumeUISliderValue.ComputeNormalizedValueForSlider(_audioSaveData.RaceSoundVolumeUI);
            _raceMusicVolumeSliderValue.ComputeNormalizedValueForSlider(_audioSaveData.RaceMusicVolume);
        }

        private void OnDisable()
        {
            // Values are read before any save data changes, in the same channel order as
            // Initialize.
            float soundVolume3DNormalizedValue = _soundVolume3DSliderValue.ComputeNormalizedValue();
            float soundVolumeUINormalizedValue = _soundVolumeUISliderValue.ComputeNormalizedValue();
            float musicVolumeNormalizedValue = _musicVolumeSliderValue.ComputeNormalizedValue();
            float raceSoundVolume3DNormalizedValue = _raceSoundVolume3DSliderValue.ComputeNormalizedValue();
            float raceSoundVolumeUINormalizedValue = _raceSoundVolumeUISliderValue.ComputeNormalizedValue();
            float raceMusicVolumeNormalizedValue = _raceMusicVolumeSliderValue.ComputeNormalizedValue();

            // Positional arguments: their order must match the parameters of SetVolumes, or one
            // channel's value is saved into another.
            _audioSaveData.SetVolumes(
                soundVolume3DNormalizedValue,
                soundVolumeUINormalizedValue,
                musicVolumeNormalizedValue, 
                raceSoundVolume3DNormalizedValue,
                raceSoundVolumeUINormalizedValue,
                raceMusicVolumeNormalizedValue);

            // Writes to storage only after all six values are set, so one save covers the whole
            // panel.
            _optionsSaveModule.TrySave();

            _optionsSaveModule = null;
            _audioSaveData = null;
        }

        #endregion
    }
}
