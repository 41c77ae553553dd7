// Stand-in for the Unity engine (UnityEngine.Video: VideoPlayer, VideoClip): not the engine; there is no video decoder,
// so Prepare reports prepared at once and a played clip ends in the next frame (raising started, then loopPointReached).
using System;

namespace UnityEngine.Video
{
    /// <summary>
    /// Holds the player's settings and fakes playback through scheduled callbacks. Each Play bumps
    /// m_Run, and a callback fires only if no later Play or Stop has bumped it since.
    /// </summary>
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2 }
    public enum VideoRenderMode { CameraFarPlane = 0, RenderTexture = 2 }
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public sealed class VideoClip : Object
    {
        /// <summary>
        /// Every VideoClip reports zero frames, zero length and zero size here, whereas Unity's
        /// clip gives the imported video's values.
        /// </summary>
        public ulong frameCount => 0;
        public double length => 0.0;
        public uint width => 0;
        public uint height => 0;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;

        public VideoSource source { get; set; }
        public VideoClip clip { get => m_Clip; set { m_Clip = value; source = VideoSource.VideoClip; m_Prepared = false; } }
        public string url { get => m_Url; set { m_Url = value; source = VideoSource.Url; m_Prepared = false; } }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPrepared => m_Prepared;
        public bool isPlaying => m_Playing;
        public bool isPaused => m_Paused;
        public double time { get; set; }
        public long frame { get; set; }
        public ulong frameCount => m_Clip != null ? m_Clip.frameCount : 0;
        public double length => m_Clip != null ? m_Clip.length : 0.0;
        public Texture texture => targetTexture;

        VideoClip m_Clip;
        string m_Url;
        bool m_Prepared, m_Playing, m_Paused;

        int m_Run;   // bumped by Play and Stop, so a callback scheduled by an earlier Play does not fire

        public void Prepare()
        {
            if (m_Prepared) return;
            m_Prepared = true;
            int run = m_Run;
            UnityEngine.StandIn.Engine.Schedule(0f, () => { if (run == m_Run) prepareCompleted?.Invoke(this); });
        }
        public void Play()
        {
            if (m_Playing && !m_Paused) return;
            if (!m_Prepared) m_Prepared = true;
            m_Playing = true; m_Paused = false;
            int run = ++m_Run;
            UnityEngine.StandIn.Engine.Schedule(0f, () =>
            {
                if (run != m_Run || !m_Playing) return;
                started?.Invoke(this);
                if (!isLooping) m_Playing = false;
                loopPointReached?.Invoke(this);
            });
        }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void Stop() { m_Run++; m_Playing = false; m_Paused = false; m_Prepared = false; time = 0; frame = 0; }
    }
}
