/*
 * Holds designer-set default volumes for general and race sound, UI and music, and seeds a new
 * options save from them.
 */
using Drasario.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.Game.Save
{
    [Common.UseVisualElements]
    public sealed class GCU3OptionsSaveModuleSettings : ISaveModuleSettings
    {
        /// <summary>
        /// These are serialized private fields, so they can be edited in the Unity Inspector; each
        /// volume defaults to 1.0.
        /// </summary>
        [SerializeField] private float _defaultsoundVolume3D = 1.0f;
        public float DefaultsoundVolume3D => _defaultsoundVolume3D;
        [SerializeField] private float _defaultSoundVolumeUI = 1.0f;

        public float DefaultSoundVolumeUI => _defaultSoundVolumeUI;

        [SerializeField] private float _defaultMusicVolume = 1.0f;

        public float DefaultMusicVolume => _defaultMusicVolume;

        [SerializeField] private float _defaultRaceSoundVolume3D = 1.0f;

        public float DefaultRaceSoundVolume3D => _defaultRaceSoundVolume3D;

        [SerializeField] private float _defaultRaceSoundVolumeUI = 1.0f;

        public float DefaultRaceSoundVolumeUI => _defaultRaceSoundVolumeUI;
        [SerializeField] private float _defaultRaceMusicVolume = 1.0f;

        public float DefaultRaceMusicVolume => _defaultRaceMusicVolume;

        /// <summary>
        /// A new save starts from the default values of these settings.
        /// </summary>
        public void CreateNew(ref GCU3OptionsSaveData saveData)
        {
            // Passes this object to the save data, which takes the accessibility and audio
            // defaults from it and restores the other blocks to fixed values.
            saveData.SetDefaultValues(this);
        }
    }
}
