// Stand-in for the Unity engine (UnityEngine.Video: VideoPlayer, VideoClip): not the engine; there is no video decoder,
// so Prepare reports prepared at once and Play reaches the end of the clip at once (raising loopPointReached).
using System;

namespace UnityEngine.Video
{
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public sealed class VideoClip : Object
    {
        public string originalPath => name;
        public ulong frameCount => 0;
        public double frameRate => 30.0;
        public double length => 0.0;
        public uint width => 0;
        public uint height => 0;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoSource source { get; set; }
        public VideoClip clip { get => m_Clip; set { m_Clip = value; source = VideoSource.VideoClip; m_Prepared = false; } }
        public string url { get => m_Url; set { m_Url = value; source = VideoSource.Url; m_Prepared = false; } }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.CameraFarPlane;
        public RenderTexture targetTexture { get; set; }
        public Camera targetCamera { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public float playbackSpeed { get; set; } = 1f;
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

        public void Prepare()
        {
            m_Prepared = true;
            prepareCompleted?.Invoke(this);
        }
        public void Play()
        {
            if (!m_Prepared) Prepare();
            m_Playing = true; m_Paused = false;
            started?.Invoke(this);
            loopPointReached?.Invoke(this);
            if (!isLooping) m_Playing = false;
        }
        public void Pause() { if (m_Playing) m_Paused = true; }
        public void Stop() { m_Playing = false; m_Paused = false; m_Prepared = false; time = 0; frame = 0; }
        public void StepForward() { }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }
        internal void RaiseUnused() { errorReceived?.Invoke(this, null); frameReady?.Invoke(this, 0); }
    }
}
