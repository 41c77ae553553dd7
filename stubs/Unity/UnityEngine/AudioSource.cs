// Stand-in for the Unity engine (UnityEngine.AudioSource, AudioClip, AudioReverbPreset): not the engine;
// no sound device, nothing is heard. The fields the game sets are held, and a source reports isPlaying from Play
// until Stop, or until a non-looping clip's length has elapsed.
using System;

namespace UnityEngine
{

    public sealed class AudioClip : Object
    {
        int m_Samples, m_Frequency = 44100;

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;

    }

    public sealed class AudioSource : Behaviour
    {
        float m_StartTime = -1f;   // Time.time at Play, shifted by pauses
        float m_PausedAt = -1f;
        bool m_Playing;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed => m_PausedAt >= 0f ? m_PausedAt - m_StartTime : Time.time - m_StartTime;

        /// <summary>Playing from Play until Stop; a clip that does not loop ends once its length (at this pitch) has passed.</summary>
        public bool isPlaying
        {
            get
            {
                if (!m_Playing || m_PausedAt >= 0f) return false;
                if (!loop && clip != null && clip.length > 0f && Elapsed * Mathf.Abs(pitch) >= clip.length) m_Playing = false;
                return m_Playing;
            }
        }

        public float time
        {
            get
            {
                if (!m_Playing || clip == null) return 0f;
                float t = Elapsed * Mathf.Abs(pitch);
                if (clip.length <= 0f) return 0f;
                return loop ? t % clip.length : Mathf.Min(t, clip.length);
            }
            set
            {
                if (!m_Playing) return;
                float now = m_PausedAt >= 0f ? m_PausedAt : Time.time;
                m_StartTime = now - value / Mathf.Max(0.0001f, Mathf.Abs(pitch));
            }
        }

        public void Play()
        {
            m_Playing = true;
            m_PausedAt = -1f;
            m_StartTime = Time.time;
        }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public void Stop() { m_Playing = false; m_PausedAt = -1f; }
        public void Pause() { if (m_Playing && m_PausedAt < 0f) m_PausedAt = Time.time; }
        public void UnPause()
        {
            if (m_PausedAt < 0f) return;
            m_StartTime += Time.time - m_PausedAt;
            m_PausedAt = -1f;
        }
    }

    public enum AudioReverbPreset
    {
        Off = 0, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar,
        CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe,
        Underwater, Drugged, Dizzy, Psychotic, User = 27,
    }

}
