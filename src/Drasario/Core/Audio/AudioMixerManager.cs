using Drasario.Common;
using Drasario.Core.Game;
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Drasario.Core.Audio
{
    // As this manager, although ment to be in Global, doesnt need any correspondance in Scene, uses a different version of the Singleton
    public class AudioMixerManager : Singleton<AudioMixerManager>
    {
        public enum AudioMixerType
        {
            Music,
            MainModeMusic,
            Sound,
            UI
        }

        private const string MASTERVOLUMEKEY = "MasterVolume";
        private const string MAINMODEMUSICVOLUMEKEY = "MainModeVolume";

        /// <summary>
        /// The floor, in dB, used for every mixer's starting volume before it is read.
        /// </summary>
        public const float MINIMAL_DB = -80f; // the -80 dB value is approximately inaudible - it's used as the minumium value in the AudioMixers.
        private const float COEF_LINEAR_TO_DB = 20f;

        [SerializeField] private AudioMixer _musicAudioMixer;
        [SerializeField] private AudioMixer _soundAudioMixer;
        [SerializeField] private AudioMixer _uiAudioMixer;

        private float _baseMusicVolume = MINIMAL_DB;
        private float _baseMainModeMusicVolume = MINIMAL_DB;
        private float _baseSoundVolume = MINIMAL_DB;
        private float _baseUIVolume = MINIMAL_DB;

        private Action<AudioMixerType, float> _mixerVolumeChangedEvent;
        public event Action<AudioMixerType, float> MixerVolumeChanged
        {
            add
            {
                _mixerVolumeChangedEvent -= value;
                _mixerVolumeChangedEvent += value;
            }
            remove
            {
                _mixerVolumeChangedEvent -= value;
            }
        }

        private void OnGameStarted()
        {
            // Unsubscribes first, so the saved preferences are applied only once.
            IGameManager.Instance.GameStartedEvent -= OnGameStarted;

            // We initialize all the audiomixers
            SetAudioMixerVolume(AudioMixerType.Music, IGameManager.Instance.PlayerProfile.PreferencesProfile.MusicVolume);
            SetAudioMixerVolume(AudioMixerType.MainModeMusic, IGameManager.Instance.PlayerProfile.PreferencesProfile.MainModeMusicVolume);
            SetAudioMixerVolume(AudioMixerType.Sound, IGameManager.Instance.PlayerProfile.PreferencesProfile.SoundVolume);
            SetAudioMixerVolume(AudioMixerType.UI, IGameManager.Instance.PlayerProfile.PreferencesProfile.UISoundVolume);
        }

        override protected void Initialized()
        {
            base.Initialized();

            // Each starting mixer value becomes the 100% point for its slider; these must be read
            // before any SetAudioMixerVolume call changes them.
            _musicAudioMixer.GetFloat(MASTERVOLUMEKEY, out _baseMusicVolume);
            _musicAudioMixer.GetFloat(MAINMODEMUSICVOLUMEKEY, out _baseMainModeMusicVolume);
            _soundAudioMixer.GetFloat(MASTERVOLUMEKEY, out _baseSoundVolume);
            _uiAudioMixer.GetFloat(MASTERVOLUMEKEY, out _baseUIVolume);

            IGameManager.Instance.GameStartedEvent += OnGameStarted;
        }

        /// <summary>
        /// Sets the volume of a specified AudioMixer. Takes a normalized value (0...1).
        /// This volume is a linear migration of the volume defined in Decibels on the audiomixer. Eg: 0dB is 100% and -80dB is 0% (cannot go under).
        /// </summary>
        /// <param name="type">AudioMixerType</param>
        /// <param name="normalizedValue">Normalized value (0...1)</param>
        public void SetAudioMixerVolume(AudioMixerType type, float normalizedValue)
        {
            float currentVolume;
            string volumeKey = string.Empty;
            // The currentVolume out value is not used; only the mixer and its parameter key are
            // needed.
            GetAudioMixerByType(type, out currentVolume, out volumeKey).SetFloat(volumeKey, ComputeVolumeFromLinearSlider(type, normalizedValue));

            // Event
            _mixerVolumeChangedEvent?.Invoke(type, normalizedValue);
        }

        /// <summary>
        /// Gets the normalized volume from a selected AudioMixer type. The value is in rapport to a floored value (-80dB) and a maximum value (0dB)
        /// </summary>
        /// <param name="type">Type of AudioMixer</param>
        /// <returns>Normalized current volume level (0...1)</returns>
        public float GetAudioMixerVolume(AudioMixerType type)
        {
            float currentVolume;
            string volumeKey = string.Empty;
            GetAudioMixerByType(type, out currentVolume, out volumeKey);
            return currentVolume;
        }

        /// <summary>
        /// Gets the target AudioMixer by type And the current normalized volume from said audiomixer.
        /// The normalized current volume is in rappot to a floored value (-80dB).
        /// </summary>
        /// <param name="type">AudioMixerType</param>
        /// <param name="normalizedCurrentVolume">(out) Normalized current volume of the audiomixer (0...1)</param>
        /// <param name="volumeKey">(out) Name of the exposed volume parameter of the audiomixer</param>
        /// <returns>Selected AudioMixer</returns>
        AudioMixer GetAudioMixerByType(AudioMixerType type, out float normalizedCurrentVolume, out string volumeKey)
        {
            float currentVolume = MINIMAL_DB;
            AudioMixer audioMixer = null;

            switch (type)
            {
                case AudioMixerType.Music:
                    volumeKey = MASTERVOLUMEKEY;
                    _musicAudioMixer.GetFloat(volumeKey, out currentVolume);
                    audioMixer = _musicAudioMixer;
                    break;
                case AudioMixerType.MainModeMusic:
                    volumeKey = MAINMODEMUSICVOLUMEKEY;
                    _musicAudioMixer.GetFloat(MAINMODEMUSICVOLUMEKEY, out currentVolume);
                    audioMixer = _musicAudioMixer;
                    break;
                case AudioMixerType.Sound:
                    volumeKey = MASTERVOLUMEKEY;
                    _soundAudioMixer.GetFloat(volumeKey, out currentVolume);
                    audioMixer = _soundAudioMixer;
                    break;
                case AudioMixerType.UI:
                    volumeKey = MASTERVOLUMEKEY;
                    _uiAudioMixer.GetFloat(volumeKey, out currentVolume);
                    audioMixer = _uiAudioMixer;
                    break;
                default:
                    volumeKey = string.Empty;
                    Debug.LogError("[AudioMixerManager] Trying to get an audiomixer from an unknown type. Abort.");
                    // This value is overwritten below; the conversion runs even for an unknown
                    // type.
                    normalizedCurrentVolume = 0f;
                    break;
            }

            // Invert computation for linear slider direction
            normalizedCurrentVolume = ComputeLinearSliderFromVolume(type, currentVolume);

            return audioMixer;
        }

        /// <summary>
        /// Gets the corresponding base volume of an audiomixer type. The base volume is the starting value
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        float GetBaseVolumeByType(AudioMixerType type)
        {
            float baseVolume = MINIMAL_DB;

            switch (type)
            {
                case AudioMixerType.Music:
                    baseVolume = _baseMusicVolume;
                    break;
                case AudioMixerType.MainModeMusic:
                    baseVolume = _baseMainModeMusicVolume;
                    break;
                case AudioMixerType.Sound:
                    baseVolume = _baseSoundVolume;
                    break;
                case AudioMixerType.UI:
                    baseVolume = _baseUIVolume;
                    break;
            }

            return baseVolume;
        }

        /// <summary>
        /// Calculates a volume decibel from a linear slider value (0...1). The formula will change
        /// depending on what type of audio mixer is selected, as the dynamic range is different between each. (one may be -80 to 0, other might be -40 to 8 for instance)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="normalizedSliderValue"></param>
        /// <returns></returns>
        float ComputeVolumeFromLinearSlider(AudioMixerType type, float normalizedSliderValue)
        {
            float baseVolume = GetBaseVolumeByType(type);

            // 10^-4 is the linear gain for -80 dB, the slider's 0 point.
            float minLinearVolume = Mathf.Pow(10, -4);
            float maxLinearVolume = Mathf.Pow(10, (baseVolume / COEF_LINEAR_TO_DB));

            // Linear in amplitude, not in dB: with base 0 dB, a slider at 0.5 gives about 0.50005,
            // about -6 dB.
            float sliderPowValue = Utils.IntervalLerp(normalizedSliderValue, 0.0f, 1f, minLinearVolume, maxLinearVolume);

            // Slider 0 yields exactly -80 dB; above 1 it rises past the base volume without
            // clamping.
            return (COEF_LINEAR_TO_DB * Mathf.Log10(sliderPowValue));
        }

        /// <summary>
        /// Calculates a linear slider value (0...1) from an volume in decibels. The formula will change
        /// depending on what type of audio mixer is selected, as the dynamic range is different between each. (one may be -80 to 0, other might be -40 to 8 for instance)
        /// </summary>
        /// <param name="type"></param>
        /// <param name="volumeInDB"></param>
        /// <returns></returns>
        float ComputeLinearSliderFromVolume(AudioMixerType type, float volumeInDB)
        {
            float baseVolume = GetBaseVolumeByType(type);

            float minLinearVolume = Mathf.Pow(10, -4);
            float maxLinearVolume = Mathf.Pow(10, (baseVolume / COEF_LINEAR_TO_DB));

            // Inverse of the mapping above; with base 0 dB, -6 dB returns about 0.5.
            return Utils.IntervalLerp(Mathf.Pow(10, (volumeInDB / COEF_LINEAR_TO_DB)), minLinearVolume, maxLinearVolume, 0.0f, 1f);
        }

        /// <summary>
        /// Helper function to compute a volume decibel from a linear slider value (0...1).
        /// The formula is only valid for a general audiomixer range of -80dB ... 0dB.
        /// </summary>
        /// <param name="linearValue"></param>
        /// <returns></returns>
        public static float ComputeVolumeFromLinearValue(float linearValue)
        {
            linearValue = Mathf.Clamp(linearValue, 0f, 1f);
            // Log10(0) is negative infinity, which the clamp turns into -80 dB.
            return Mathf.Clamp(COEF_LINEAR_TO_DB * Mathf.Log10(linearValue), AudioMixerManager.MINIMAL_DB, 0f);
        }
    }
}
