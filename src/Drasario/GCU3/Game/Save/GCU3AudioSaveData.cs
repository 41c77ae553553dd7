/*
 * Keeps six volume levels, three for general play and three for races, each split into 3D sound,
 * UI sound and music. They start at 1.0 from the field initializers. They can be replaced by
 * module-settings defaults or set all together through SetVolumes, and they are written and read
 * under fixed keys. VolumesModified is the only way listeners learn of a change, and only
 * SetVolumes raises it.
 */
using System;
using Drasario.Game.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3AudioSaveData : IVersionnedSaveData<GCU3AudioSaveVersions>
    {
        private float _soundVolume3D      = 1.0f;
        private float _soundVolumeUI      = 1.0f;
        private float _musicVolume        = 1.0f;
        private float _raceSoundVolume3D  = 1.0f;
        private float _raceSoundVolumeUI  = 1.0f;
        private float _raceMusicVolume    = 1.0f;

        public float SoundVolume3D     => _soundVolume3D;
        public float SoundVolumeUI     => _soundVolumeUI;
        public float MusicVolume       => _musicVolume;
        public float RaceSoundVolume3D => _raceSoundVolume3D;
        public float RaceSoundVolumeUI => _raceSoundVolumeUI;
        public float RaceMusicVolume   => _raceMusicVolume;

        private          Action _volumesModifiedEvent;
        public event     Action VolumesModified
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice, so each
                // handler runs once per SetVolumes call.
                _volumesModifiedEvent -= value;
                _volumesModifiedEvent += value;
            }
            remove
            {
                _volumesModifiedEvent -= value;
            }
        }

        public void SetVolumes(in float sound3D, in float soundUI, in float music, in float raceSound3D, in float raceSoundUI, in float raceMusic)
        {
            _soundVolume3D      = sound3D;
            _soundVolumeUI      = soundUI;
            _musicVolume        = music;
            _raceSoundVolume3D  = raceSound3D;
            _raceSoundVolumeUI  = raceSoundUI;
            _raceMusicVolume    = raceMusic;
            // Raised once, after all six fields are written, so a listener that reads any volume
            // sees the complete new set.
            _volumesModifiedEvent?.Invoke();
        }
 
        public void SetDefaultValues(in GCU3OptionsSaveModuleSettings settings)
        {
            // Replaces the 1.0 starting values with the module's configured defaults, one field
            // per setting, without notifying listeners.
            _soundVolume3D      = settings.DefaultsoundVolume3D;
            _soundVolumeUI      = settings.DefaultSoundVolumeUI;
            _musicVolume        = settings.DefaultMusicVolume;
            _raceSoundVolume3D  = settings.DefaultRaceSoundVolume3D;
            _raceSoundVolumeUI  = settings.DefaultRaceSoundVolumeUI;
            _raceMusicVolume    = settings.DefaultRaceMusicVolume;
        }
        
        public override void Reset()
        {
            // Drops all subscribers; the six volumes keep their current values.
            _volumesModifiedEvent = null;
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3AudioSaveVersions serializedVersion)
        {
            // The ref parameters let the same calls either write the fields out or, when reading,
            // overwrite them with stored values.
            serializer.Serialize(ref _soundVolume3D,     "soundVolume3D");
            serializer.Serialize(ref _soundVolumeUI,     "soundVolumeUI");
            serializer.Serialize(ref _musicVolume,       "musicVolume");
            serializer.Serialize(ref _raceSoundVolume3D, "raceSoundVolume3D");
            serializer.Serialize(ref _raceSoundVolumeUI, "raceSoundVolumeUI");
            serializer.Serialize(ref _raceMusicVolume,   "raceMusicVolume");
        }
    }
}
