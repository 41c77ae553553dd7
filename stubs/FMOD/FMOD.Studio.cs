// Stand-in for the FMOD Studio API (FMOD.Studio: EventInstance, EventDescription, PARAMETER_DESCRIPTION,
// PARAMETER_ID, STOP_MODE, PLAYBACK_STATE, VCA): not FMOD; no sound device. Handles carry the state the game
// computes with: an instance's parameters, its playback state (PLAYING after start until stop), paused
// flag, volume and timeline position; VCA volumes.
using System;
using System.Collections.Generic;

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT = 0, IMMEDIATE = 1 }
    public enum PLAYBACK_STATE { PLAYING = 0, SUSTAINING = 1, STOPPED = 2, STARTING = 3, STOPPING = 4 }

    public struct PARAMETER_ID : IEquatable<PARAMETER_ID>
    {
        public uint data1;
        public uint data2;
        public bool Equals(PARAMETER_ID other) => data1 == other.data1 && data2 == other.data2;
        public override bool Equals(object obj) => obj is PARAMETER_ID p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(data1, data2);

        /// <summary>An id stable per parameter name (names are not case sensitive).</summary>
        internal static PARAMETER_ID FromName(string name)
        {
            uint a = 2166136261, b = 5381;
            foreach (char c in (name ?? "").ToLowerInvariant()) { a = (a ^ c) * 16777619; b = b * 33 + c; }
            return new PARAMETER_ID { data1 = a, data2 = b };
        }
    }

    public struct PARAMETER_DESCRIPTION
    {
        public string name;
        public PARAMETER_ID id;
        public float minimum;
        public float maximum;
    }

    /// <summary>Live objects behind the handles.</summary>
    internal static class Handles
    {
        static long s_Next = 1;
        static readonly Dictionary<IntPtr, object> s_Objects = new Dictionary<IntPtr, object>();
        public static IntPtr Add(object o) { lock (s_Objects) { var h = new IntPtr(s_Next++); s_Objects[h] = o; return h; } }
        public static T Get<T>(IntPtr h) where T : class { lock (s_Objects) return h != IntPtr.Zero && s_Objects.TryGetValue(h, out var o) ? o as T : null; }
        public static void Remove(IntPtr h) { lock (s_Objects) s_Objects.Remove(h); }
    }

    internal sealed class DescriptionData
    {
        public string Path;
        public GUID Guid;
    }

    internal sealed class InstanceData
    {
        public DescriptionData Description;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public bool Paused;
        public float Volume = 1f;
        public int TimelinePosition;
        public ATTRIBUTES_3D Attributes;
        public readonly Dictionary<PARAMETER_ID, float> Parameters = new Dictionary<PARAMETER_ID, float>();
        public readonly Dictionary<int, float> ReverbLevels = new Dictionary<int, float>();
    }

    public struct EventDescription
    {
        public IntPtr handle;
        static readonly Dictionary<GUID, IntPtr> s_ByGuid = new Dictionary<GUID, IntPtr>();

        internal DescriptionData Data => Handles.Get<DescriptionData>(handle);

        /// <summary>The one description of an event, made on first use.</summary>
        internal static EventDescription For(string path, GUID guid)
        {
            lock (s_ByGuid)
            {
                if (!s_ByGuid.TryGetValue(guid, out IntPtr h)) s_ByGuid[guid] = h = Handles.Add(new DescriptionData { Path = path, Guid = guid });
                return new EventDescription { handle = h };
            }
        }

        public void clearHandle() => handle = IntPtr.Zero;
        public bool isValid() => Data != null;
        public RESULT getID(out GUID id) { var d = Data; id = d?.Guid ?? default; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }

        /// <summary>No bank data: the length is 0 (an event of no fixed length).</summary>
        public RESULT getLength(out int length) { length = 0; return Data != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }

        /// <summary>Without banks every name is taken to be a parameter of the event; its id is stable per name.</summary>
        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = default;
            if (Data == null) return RESULT.ERR_INVALID_HANDLE;
            if (string.IsNullOrEmpty(name)) return RESULT.ERR_EVENT_NOTFOUND;
            parameter = new PARAMETER_DESCRIPTION { name = name, id = PARAMETER_ID.FromName(name), minimum = float.MinValue, maximum = float.MaxValue };
            return RESULT.OK;
        }

        internal EventInstance CreateInstance() => new EventInstance { handle = Handles.Add(new InstanceData { Description = Data }) };
    }

    public struct EventInstance
    {
        public IntPtr handle;

        InstanceData Data => Handles.Get<InstanceData>(handle);

        RESULT With(Action<InstanceData> act)
        {
            var d = Data;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            act(d);
            return RESULT.OK;
        }

        public void clearHandle() => handle = IntPtr.Zero;
        public bool isValid() => Data != null;

        /// <summary>
        /// In this stub the state becomes PLAYING at once and the timeline restarts at 0.
        /// </summary>
        public RESULT start() => With(d => { d.State = PLAYBACK_STATE.PLAYING; d.TimelinePosition = 0; });
        /// <summary>
        /// In this stub the stop mode is ignored and the state becomes STOPPED at once, whereas
        /// FMOD with ALLOWFADEOUT reports STOPPING while the fade plays.
        /// </summary>
        public RESULT stop(STOP_MODE mode) => With(d => d.State = PLAYBACK_STATE.STOPPED);
        /// <summary>
        /// Here the handle is freed at once, so isValid turns false immediately even for a playing
        /// instance; FMOD only marks the instance for release and destroys it once it has stopped.
        /// </summary>
        public RESULT release()
        {
            if (Data == null) return RESULT.ERR_INVALID_HANDLE;
            Handles.Remove(handle);
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            var d = Data;
            state = d?.State ?? PLAYBACK_STATE.STOPPED;
            return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT getDescription(out EventDescription description)
        {
            var d = Data;
            description = d != null ? EventDescription.For(d.Description.Path, d.Description.Guid) : default;
            return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT getPaused(out bool paused) { var d = Data; paused = d?.Paused ?? false; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPaused(bool paused) => With(d => d.Paused = paused);
        public RESULT setVolume(float volume) => With(d => d.Volume = volume);
        public RESULT setTimelinePosition(int position) => With(d => d.TimelinePosition = position);
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => With(d => d.Attributes = attributes);
        public RESULT setReverbLevel(int index, float level) => With(d => d.ReverbLevels[index] = level);

        /// <summary>
        /// ignoreseekspeed is ignored here and the value is stored as given, whereas FMOD with it
        /// false moves the parameter toward the value at the parameter's seek speed.
        /// </summary>
        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false) => With(d => d.Parameters[id] = value);
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
            => string.IsNullOrEmpty(name) ? RESULT.ERR_EVENT_NOTFOUND : setParameterByID(PARAMETER_ID.FromName(name), value, ignoreseekspeed);

        public override string ToString() => Data is InstanceData d ? $"EventInstance({d.Description?.Path ?? d.Description?.Guid.ToString()}, {d.State})" : "EventInstance(invalid)";
    }

    internal sealed class VolumeData
    {
        public float Volume = 1f;
    }

    /// <summary>A VCA: its volume is held per path.</summary>
    public struct VCA
    {
        public IntPtr handle;
        VolumeData Data => Handles.Get<VolumeData>(handle);
        public bool isValid() => Data != null;
        public RESULT setVolume(float volume) { var d = Data; if (d == null) return RESULT.ERR_INVALID_HANDLE; d.Volume = volume; return RESULT.OK; }
        public RESULT getVolume(out float volume) { var d = Data; volume = d?.Volume ?? 0f; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
    }

    /// <summary>Hands out one bus or VCA per path.</summary>
    internal static class MixerStrips
    {
        static readonly Dictionary<string, IntPtr> s_ByPath = new Dictionary<string, IntPtr>();
        public static IntPtr For(string kind, string path)
        {
            lock (s_ByPath)
            {
                string key = kind + "|" + path;
                if (!s_ByPath.TryGetValue(key, out IntPtr h)) s_ByPath[key] = h = Handles.Add(new VolumeData());
                return h;
            }
        }
    }
}
