// Stand-in for the FMOD Studio API (FMOD.Studio: EventInstance, EventDescription, PARAMETER_DESCRIPTION,
// PARAMETER_ID, STOP_MODE, PLAYBACK_STATE, Bus, VCA, Bank, System): not FMOD; no sound device. Handles carry state the
// game computes with: an instance's parameters (set/get), its playback state (PLAYING after start until stop), its
// paused flag, volume and timeline position; bus and VCA volumes, paused and mute flags.
using System;
using System.Collections.Generic;

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT = 0, IMMEDIATE = 1 }
    public enum PLAYBACK_STATE { PLAYING = 0, SUSTAINING = 1, STOPPED = 2, STARTING = 3, STOPPING = 4 }
    public enum LOADING_STATE { UNLOADING = 0, UNLOADED = 1, LOADING = 2, LOADED = 3, ERROR = 4 }
    public enum PARAMETER_TYPE { GAME_CONTROLLED = 0 }
    [Flags] public enum PARAMETER_FLAGS : uint { READONLY = 1, AUTOMATIC = 2, GLOBAL = 4, DISCRETE = 8, LABELED = 16 }
    [Flags] public enum LOAD_BANK_FLAGS : uint { NORMAL = 0, NONBLOCKING = 1, DECOMPRESS_SAMPLES = 2, UNENCRYPTED = 4 }

    public struct PARAMETER_ID : IEquatable<PARAMETER_ID>
    {
        public uint data1;
        public uint data2;
        public bool Equals(PARAMETER_ID other) => data1 == other.data1 && data2 == other.data2;
        public override bool Equals(object obj) => obj is PARAMETER_ID p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(data1, data2);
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
        public float defaultvalue;
        public PARAMETER_TYPE type;
        public PARAMETER_FLAGS flags;
        public GUID guid;
    }

    internal sealed class InstanceData
    {
        public string Path;
        public GUID Guid;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public bool Paused;
        public float Volume = 1f, Pitch = 1f;
        public int TimelinePosition;
        public ATTRIBUTES_3D Attributes;
        public readonly Dictionary<PARAMETER_ID, float> Parameters = new Dictionary<PARAMETER_ID, float>();
        public readonly Dictionary<int, float> ReverbLevels = new Dictionary<int, float>();
        public object UserData;
    }

    internal static class Handles
    {
        static long s_Next = 1;
        static readonly Dictionary<IntPtr, object> s_Objects = new Dictionary<IntPtr, object>();
        public static IntPtr Add(object o) { lock (s_Objects) { var h = new IntPtr(s_Next++); s_Objects[h] = o; return h; } }
        public static T Get<T>(IntPtr h) where T : class { lock (s_Objects) return h != IntPtr.Zero && s_Objects.TryGetValue(h, out var o) ? o as T : null; }
        public static void Remove(IntPtr h) { lock (s_Objects) s_Objects.Remove(h); }
        public static List<T> All<T>() where T : class { lock (s_Objects) { var l = new List<T>(); foreach (var o in s_Objects.Values) if (o is T t) l.Add(t); return l; } }
    }

    internal sealed class DescriptionData
    {
        public string Path;
        public GUID Guid;
        public IntPtr Handle;
    }

    public struct EventDescription
    {
        public IntPtr handle;
        internal DescriptionData Data => Handles.Get<DescriptionData>(handle);

        static readonly Dictionary<GUID, IntPtr> s_ByGuid = new Dictionary<GUID, IntPtr>();
        internal static EventDescription For(string path, GUID guid)
        {
            lock (s_ByGuid)
            {
                if (!s_ByGuid.TryGetValue(guid, out IntPtr h))
                {
                    var d = new DescriptionData { Path = path, Guid = guid };
                    h = d.Handle = Handles.Add(d);
                    s_ByGuid[guid] = h;
                }
                else if (path != null && Handles.Get<DescriptionData>(h).Path == null) Handles.Get<DescriptionData>(h).Path = path;
                return new EventDescription { handle = h };
            }
        }

        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
        public bool isValid() => Data != null;
        public RESULT getID(out GUID id) { var d = Data; id = d?.Guid ?? default; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getPath(out string path) { var d = Data; path = d?.Path ?? ""; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        /// <summary>No bank data: the length is 0 (an event of no fixed length).</summary>
        public RESULT getLength(out int length) { length = 0; return Data != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT isOneshot(out bool oneshot) { oneshot = false; return RESULT.OK; }
        public RESULT is3D(out bool is3D) { is3D = true; return RESULT.OK; }
        public RESULT isStream(out bool isStream) { isStream = false; return RESULT.OK; }
        public RESULT getMinMaxDistance(out float min, out float max) { min = 1f; max = 20f; return RESULT.OK; }
        public RESULT getParameterDescriptionCount(out int count) { count = 0; return RESULT.OK; }

        /// <summary>Without banks every name is taken to be a parameter of the event; its id is stable per name.</summary>
        public RESULT getParameterDescriptionByName(string name, out PARAMETER_DESCRIPTION parameter)
        {
            parameter = default;
            if (Data == null) return RESULT.ERR_INVALID_HANDLE;
            if (string.IsNullOrEmpty(name)) return RESULT.ERR_EVENT_NOTFOUND;
            parameter = new PARAMETER_DESCRIPTION { name = name, id = PARAMETER_ID.FromName(name), minimum = float.MinValue, maximum = float.MaxValue };
            EventInstance.RememberName(parameter.id, name);
            return RESULT.OK;
        }

        public RESULT createInstance(out EventInstance instance)
        {
            var d = Data;
            instance = default;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            instance = EventInstance.Create(d.Path, d.Guid);
            return RESULT.OK;
        }

        public RESULT getInstanceCount(out int count)
        {
            var g = Data?.Guid;
            count = Handles.All<InstanceData>().FindAll(i => i.Guid == g).Count;
            return RESULT.OK;
        }

        public RESULT loadSampleData() => RESULT.OK;
        public RESULT unloadSampleData() => RESULT.OK;
        public RESULT getSampleLoadingState(out LOADING_STATE state) { state = LOADING_STATE.LOADED; return RESULT.OK; }
        public RESULT releaseAllInstances()
        {
            var g = Data?.Guid;
            foreach (var i in Handles.All<InstanceData>()) if (i.Guid == g) i.State = PLAYBACK_STATE.STOPPED;
            return RESULT.OK;
        }
    }

    public struct EventInstance
    {
        public IntPtr handle;

        static readonly Dictionary<PARAMETER_ID, string> s_Names = new Dictionary<PARAMETER_ID, string>();
        internal static void RememberName(PARAMETER_ID id, string name) { lock (s_Names) s_Names[id] = name; }

        internal static EventInstance Create(string path, GUID guid)
        {
            var data = new InstanceData { Path = path, Guid = guid };
            return new EventInstance { handle = Handles.Add(data) };
        }

        InstanceData Data => Handles.Get<InstanceData>(handle);
        RESULT With(Action<InstanceData> act)
        {
            var d = Data;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            act(d);
            return RESULT.OK;
        }

        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
        public bool isValid() => Data != null;

        public RESULT start() => With(d => { d.State = PLAYBACK_STATE.PLAYING; d.TimelinePosition = 0; });
        public RESULT stop(STOP_MODE mode) => With(d => d.State = PLAYBACK_STATE.STOPPED);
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
            description = d != null ? EventDescription.For(d.Path, d.Guid) : default;
            return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
        public RESULT getPaused(out bool paused) { var d = Data; paused = d?.Paused ?? false; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPaused(bool paused) => With(d => d.Paused = paused);
        public RESULT getVolume(out float volume) { var d = Data; volume = d?.Volume ?? 0f; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getVolume(out float volume, out float finalvolume) { var r = getVolume(out volume); finalvolume = volume; return r; }
        public RESULT setVolume(float volume) => With(d => d.Volume = volume);
        public RESULT getPitch(out float pitch) { var d = Data; pitch = d?.Pitch ?? 0f; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPitch(float pitch) => With(d => d.Pitch = pitch);
        public RESULT getTimelinePosition(out int position) { var d = Data; position = d?.TimelinePosition ?? 0; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setTimelinePosition(int position) => With(d => d.TimelinePosition = position);
        public RESULT set3DAttributes(ATTRIBUTES_3D attributes) => With(d => d.Attributes = attributes);
        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes) { var d = Data; attributes = d?.Attributes ?? default; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setReverbLevel(int index, float level) => With(d => d.ReverbLevels[index] = level);
        public RESULT getReverbLevel(int index, out float level)
        {
            var d = Data;
            level = 0f;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            if (!d.ReverbLevels.TryGetValue(index, out level)) level = 1f;
            return RESULT.OK;
        }
        public RESULT setUserData(IntPtr userdata) => With(d => d.UserData = userdata);
        public RESULT setProperty(int index, float value) => RESULT.OK;

        public RESULT setParameterByID(PARAMETER_ID id, float value, bool ignoreseekspeed = false) => With(d => d.Parameters[id] = value);
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            if (string.IsNullOrEmpty(name)) return RESULT.ERR_EVENT_NOTFOUND;
            var id = PARAMETER_ID.FromName(name);
            RememberName(id, name);
            return setParameterByID(id, value, ignoreseekspeed);
        }
        public RESULT setParameterByNameWithLabel(string name, string label, bool ignoreseekspeed = false) => Data != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT setParametersByIDs(PARAMETER_ID[] ids, float[] values, int count, bool ignoreseekspeed = false)
        {
            var d = Data;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            for (int i = 0; i < count && i < ids.Length && i < values.Length; i++) d.Parameters[ids[i]] = values[i];
            return RESULT.OK;
        }
        public RESULT getParameterByID(PARAMETER_ID id, out float value) => getParameterByID(id, out value, out _);
        public RESULT getParameterByID(PARAMETER_ID id, out float value, out float finalvalue)
        {
            var d = Data;
            value = finalvalue = 0f;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            d.Parameters.TryGetValue(id, out value);
            finalvalue = value;
            return RESULT.OK;
        }
        public RESULT getParameterByName(string name, out float value) => getParameterByID(PARAMETER_ID.FromName(name), out value);
        public RESULT getParameterByName(string name, out float value, out float finalvalue) => getParameterByID(PARAMETER_ID.FromName(name), out value, out finalvalue);

        public override string ToString() => Data is InstanceData d ? $"EventInstance({d.Path ?? d.Guid.ToString()}, {d.State})" : "EventInstance(invalid)";
    }

    internal sealed class MixerStripData
    {
        public string Path;
        public float Volume = 1f;
        public bool Paused, Mute;
    }

    /// <summary>A mixer bus: volume, paused and mute are held per path.</summary>
    public struct Bus
    {
        public IntPtr handle;
        static readonly Dictionary<string, IntPtr> s_ByPath = new Dictionary<string, IntPtr>();
        internal static Bus For(string path)
        {
            lock (s_ByPath)
            {
                if (!s_ByPath.TryGetValue(path ?? "", out IntPtr h)) s_ByPath[path ?? ""] = h = Handles.Add(new MixerStripData { Path = path });
                return new Bus { handle = h };
            }
        }
        MixerStripData Data => Handles.Get<MixerStripData>(handle);
        public bool hasHandle() => handle != IntPtr.Zero;
        public bool isValid() => Data != null;
        public RESULT getPath(out string path) { var d = Data; path = d?.Path ?? ""; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getVolume(out float volume) { var d = Data; volume = d?.Volume ?? 0f; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getVolume(out float volume, out float finalvolume) { var r = getVolume(out volume); finalvolume = volume; return r; }
        public RESULT setVolume(float volume) { var d = Data; if (d == null) return RESULT.ERR_INVALID_HANDLE; d.Volume = volume; return RESULT.OK; }
        public RESULT getPaused(out bool paused) { var d = Data; paused = d?.Paused ?? false; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setPaused(bool paused) { var d = Data; if (d == null) return RESULT.ERR_INVALID_HANDLE; d.Paused = paused; return RESULT.OK; }
        public RESULT getMute(out bool mute) { var d = Data; mute = d?.Mute ?? false; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT setMute(bool mute) { var d = Data; if (d == null) return RESULT.ERR_INVALID_HANDLE; d.Mute = mute; return RESULT.OK; }
        public RESULT stopAllEvents(STOP_MODE mode) => Data != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        public RESULT lockChannelGroup() => RESULT.OK;
        public RESULT unlockChannelGroup() => RESULT.OK;
    }

    /// <summary>A VCA: its volume is held per path.</summary>
    public struct VCA
    {
        public IntPtr handle;
        static readonly Dictionary<string, IntPtr> s_ByPath = new Dictionary<string, IntPtr>();
        internal static VCA For(string path)
        {
            lock (s_ByPath)
            {
                if (!s_ByPath.TryGetValue(path ?? "", out IntPtr h)) s_ByPath[path ?? ""] = h = Handles.Add(new MixerStripData { Path = path });
                return new VCA { handle = h };
            }
        }
        MixerStripData Data => Handles.Get<MixerStripData>(handle);
        public bool hasHandle() => handle != IntPtr.Zero;
        public bool isValid() => Data != null;
        public RESULT getPath(out string path) { var d = Data; path = d?.Path ?? ""; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getVolume(out float volume) { var d = Data; volume = d?.Volume ?? 0f; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getVolume(out float volume, out float finalvolume) { var r = getVolume(out volume); finalvolume = volume; return r; }
        public RESULT setVolume(float volume) { var d = Data; if (d == null) return RESULT.ERR_INVALID_HANDLE; d.Volume = volume; return RESULT.OK; }
    }

    internal sealed class BankData
    {
        public string Name;
        public LOADING_STATE State = LOADING_STATE.LOADED;
    }

    public struct Bank
    {
        public IntPtr handle;
        internal BankData Data => Handles.Get<BankData>(handle);
        public bool hasHandle() => handle != IntPtr.Zero;
        public bool isValid() => Data != null;
        public RESULT getPath(out string path) { var d = Data; path = d?.Name ?? ""; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT getLoadingState(out LOADING_STATE state) { var d = Data; state = d?.State ?? LOADING_STATE.UNLOADED; return d != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE; }
        public RESULT loadSampleData() => RESULT.OK;
        public RESULT unloadSampleData() => RESULT.OK;
        public RESULT getSampleLoadingState(out LOADING_STATE state) { state = LOADING_STATE.LOADED; return RESULT.OK; }
        public RESULT getEventCount(out int count) { count = 0; return RESULT.OK; }
        public RESULT getEventList(out EventDescription[] array) { array = Array.Empty<EventDescription>(); return RESULT.OK; }
        public RESULT unload()
        {
            var d = Data;
            if (d == null) return RESULT.ERR_INVALID_HANDLE;
            d.State = LOADING_STATE.UNLOADED;
            Handles.Remove(handle);
            return RESULT.OK;
        }
    }

    /// <summary>The Studio system: no device; buses, VCAs and events are handed out by path.</summary>
    public struct System
    {
        public IntPtr handle;
        public bool hasHandle() => handle != IntPtr.Zero;
        public bool isValid() => hasHandle();
        public RESULT update() => RESULT.OK;
        public RESULT flushCommands() => RESULT.OK;
        public RESULT getBus(string path, out Bus bus) { bus = Bus.For(path); return RESULT.OK; }
        public RESULT getVCA(string path, out VCA vca) { vca = VCA.For(path); return RESULT.OK; }
        public RESULT getEvent(string path, out EventDescription description)
        {
            description = EventDescription.For(path, FMODUnity.RuntimeManager.PathToGUID(path));
            return RESULT.OK;
        }
        public RESULT getEventByID(GUID id, out EventDescription description)
        {
            description = EventDescription.For(null, id);
            return RESULT.OK;
        }
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false) { FMODUnity.RuntimeManager.s_Globals[name] = value; return RESULT.OK; }
        public RESULT getParameterByName(string name, out float value) { FMODUnity.RuntimeManager.s_Globals.TryGetValue(name, out value); return RESULT.OK; }
        public RESULT setListenerAttributes(int listener, ATTRIBUTES_3D attributes) => RESULT.OK;
        public RESULT getCoreSystem(out FMOD.System coreSystem) { coreSystem = FMODUnity.RuntimeManager.CoreSystem; return RESULT.OK; }
    }
}
