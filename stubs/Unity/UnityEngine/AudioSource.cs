// Stand-in for the Unity engine (UnityEngine.AudioSource, AudioClip, AudioListener, AudioRolloffMode, AudioReverbPreset): not the engine;
// no sound device, nothing is heard. The fields the game sets are held, and a source reports isPlaying from Play
// until Stop, or until a non-looping clip's length has elapsed.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public sealed class AudioClip : Object
    {
        int m_Samples, m_Channels = 1, m_Frequency = 44100;
        float[] m_Data;

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public int samples => m_Samples;
        public int channels => m_Channels;
        public int frequency => m_Frequency;
        public bool preloadAudioData => true;
        public bool loadInBackground => false;
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;
        public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;
        public bool LoadAudioData() => true;
        public bool UnloadAudioData() => true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = Math.Max(1, channels), m_Frequency = frequency, m_Data = new float[(long)lengthSamples * Math.Max(1, channels)] };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data == null) return false;
            long start = (long)offsetSamples * m_Channels;
            for (int i = 0; i < data.Length; i++) data[i] = start + i < m_Data.Length ? m_Data[start + i] : 0f;
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data == null) return false;
            long start = (long)offsetSamples * m_Channels;
            for (int i = 0; i < data.Length && start + i < m_Data.Length; i++) m_Data[start + i] = data[i];
            return true;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
        public static bool pause { get; set; }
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
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool ignoreListenerPause { get; set; }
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

        public int timeSamples
        {
            get => clip != null ? (int)(time * clip.frequency) : 0;
            set { if (clip != null && clip.frequency > 0) time = (float)value / clip.frequency; }
        }

        public void Play()
        {
            m_Playing = true;
            m_PausedAt = -1f;
            m_StartTime = Time.time;
        }
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) { Play(); m_StartTime += delay; }
        public void PlayScheduled(double time) => Play();
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { }
        public void Stop() { m_Playing = false; m_PausedAt = -1f; }
        public void Pause() { if (m_Playing && m_PausedAt < 0f) m_PausedAt = Time.time; }
        public void UnPause()
        {
            if (m_PausedAt < 0f) return;
            m_StartTime += Time.time - m_PausedAt;
            m_PausedAt = -1f;
        }
        public void GetOutputData(float[] samples, int channel) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window) { if (samples != null) Array.Clear(samples, 0, samples.Length); }
    }

    public enum AudioReverbPreset
    {
        Off = 0, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar,
        CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe,
        Underwater, Drugged, Dizzy, Psychotic, User = 27,
    }

    public enum FFTWindow { Rectangular = 0, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }
}
