// Stand-in for the FMOD for Unity integration (FMODUnity: RuntimeManager, RuntimeUtils, EventReference,
// StudioEventEmitter, EventRefAttribute, BankRefAttribute, ParamRef, EventNotFoundException): not FMOD; no sound
// device. Banks "load" at once (their names are held), every event path resolves to a GUID stable per path, and
// instances hold their parameters and playback state.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference : IEquatable<EventReference>
    {
        public GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull;
        public static EventReference Find(string path) => RuntimeManager.PathToEventReference(path);
        public bool Equals(EventReference other) => Guid == other.Guid;
        public override bool Equals(object obj) => obj is EventReference e && Equals(e);
        public override int GetHashCode() => Guid.GetHashCode();
        public override string ToString() => string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
    }

    [Serializable]
    public class ParamRef
    {
        public string Name;
        public float Value;
        public PARAMETER_ID ID;
    }

    public class EventNotFoundException : Exception
    {
        public GUID Guid;
        public string Path;
        public EventNotFoundException(string path) : base("[FMOD] Event not found: " + path) { Path = path; }
        public EventNotFoundException(GUID guid) : base("[FMOD] Event not found: " + guid) { Guid = guid; }
    }

    public class BankLoadException : Exception
    {
        public string Path;
        public RESULT Result;
        public BankLoadException(string path, RESULT result) : base($"[FMOD] Could not load bank '{path}' : {result}") { Path = path; Result = result; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : PropertyAttribute
    {
        public string MigrateTo { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class BankRefAttribute : PropertyAttribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParamRefAttribute : PropertyAttribute { }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec) => new VECTOR { x = vec.x, y = vec.y, z = vec.z };
        public static Vector3 ToUnityVector(this VECTOR vec) => new Vector3(vec.x, vec.y, vec.z);

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos) => new ATTRIBUTES_3D
        {
            position = pos.ToFMODVector(),
            forward = Vector3.forward.ToFMODVector(),
            up = Vector3.up.ToFMODVector(),
        };

        /// <summary>The pose of the transform; the velocity source (a rigidbody or a recorder) is not read here.</summary>
        public static ATTRIBUTES_3D To3DAttributes(this Transform transform, object velocitySource = null) => new ATTRIBUTES_3D
        {
            position = transform.position.ToFMODVector(),
            forward = transform.forward.ToFMODVector(),
            up = transform.up.ToFMODVector(),
        };

        public static ATTRIBUTES_3D To3DAttributes(this GameObject go, object velocitySource = null) => To3DAttributes(go.transform, velocitySource);
    }

    /// <summary>The FMOD runtime: always initialized, with no output device.</summary>
    public class RuntimeManager : MonoBehaviour
    {
        static readonly HashSet<string> s_Banks = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<IntPtr, (EventInstance instance, Transform transform, object body)> s_Attached =
            new Dictionary<IntPtr, (EventInstance, Transform, object)>();
        internal static readonly Dictionary<string, float> s_Globals = new Dictionary<string, float>();
        static bool s_Muted;
        static bool s_Paused;

        public static bool IsInitialized => true;
        public static bool HaveAllBanksLoaded => true;
        public static bool HaveMasterBanksLoaded => true;
        public static bool IsMuted => s_Muted;
        public static bool IsPaused => s_Paused;
        public static FMOD.Studio.System StudioSystem => new FMOD.Studio.System { handle = new IntPtr(1) };
        public static FMOD.System CoreSystem => new FMOD.System { handle = new IntPtr(1) };

        public static void LoadBank(string bankName, bool loadSamples = false) { if (!string.IsNullOrEmpty(bankName)) s_Banks.Add(bankName); }
        public static void LoadBank(TextAsset asset, bool loadSamples = false) { if (asset != null) s_Banks.Add(asset.name); }
        public static void UnloadBank(string bankName) => s_Banks.Remove(bankName ?? "");
        public static bool HasBankLoaded(string loadedBank) => loadedBank != null && s_Banks.Contains(loadedBank);
        public static bool AnyBankLoading() => false;
        public static void WaitForAllLoads() { }
        public static void WaitForAllSampleLoading() { }

        /// <summary>A GUID stable per path (a hash of it), as if every path named an event in the built banks.</summary>
        public static GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path)) return default;
            if (path.StartsWith("{", StringComparison.Ordinal) && Guid.TryParse(path, out Guid parsed)) return new GUID(parsed);
            using var md5 = MD5.Create();
            return new GUID(new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(path))));
        }

        public static EventReference PathToEventReference(string path) => new EventReference { Path = path, Guid = PathToGUID(path) };

        public static EventDescription GetEventDescription(EventReference eventReference) => EventDescription.For(eventReference.Path, eventReference.Guid);
        public static EventDescription GetEventDescription(GUID guid) => EventDescription.For(null, guid);
        public static EventDescription GetEventDescription(string path) => EventDescription.For(path, PathToGUID(path));

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            if (eventReference.IsNull) throw new EventNotFoundException(eventReference.Path ?? "");
            GetEventDescription(eventReference).createInstance(out EventInstance instance);
            return instance;
        }
        public static EventInstance CreateInstance(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new EventNotFoundException(path ?? "");
            GetEventDescription(path).createInstance(out EventInstance instance);
            return instance;
        }
        public static EventInstance CreateInstance(GUID guid)
        {
            if (guid.IsNull) throw new EventNotFoundException(guid);
            GetEventDescription(guid).createInstance(out EventInstance instance);
            return instance;
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default) { }
        public static void PlayOneShot(string path, Vector3 position = default) { }
        public static void PlayOneShotAttached(EventReference eventReference, GameObject gameObject) { }
        public static void PlayOneShotAttached(string path, GameObject gameObject) { }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, object body = null)
        {
            if (!instance.isValid()) return;
            s_Attached[instance.handle] = (instance, transform, body);
            if (transform != null) instance.set3DAttributes(transform.To3DAttributes());
        }
        public static void AttachInstanceToGameObject(EventInstance instance, GameObject gameObject, object body = null)
            => AttachInstanceToGameObject(instance, gameObject != null ? gameObject.transform : null, body);
        public static void DetachInstanceFromGameObject(EventInstance instance) => s_Attached.Remove(instance.handle);

        public static Bus GetBus(string path) { StudioSystem.getBus(path, out Bus bus); return bus; }
        public static VCA GetVCA(string path) { StudioSystem.getVCA(path, out VCA vca); return vca; }

        public static void PauseAllEvents(bool paused) => s_Paused = paused;
        public static void MuteAllEvents(bool muted) => s_Muted = muted;
        public static void SetListenerLocation(GameObject gameObject, GameObject attenuationObject = null) { }
        public static void SetListenerLocation(int listenerIndex, GameObject gameObject, GameObject attenuationObject = null) { }
    }

    public enum EmitterGameEvent { None = 0, ObjectStart, ObjectDestroy, TriggerEnter, TriggerExit, TriggerEnter2D, TriggerExit2D, CollisionEnter, CollisionExit, CollisionEnter2D, CollisionExit2D, ObjectEnable, ObjectDisable, ObjectMouseEnter, ObjectMouseExit, ObjectMouseDown, ObjectMouseUp, UIMouseEnter, UIMouseExit, UIMouseDown, UIMouseUp }

    /// <summary>Plays its event reference: an instance is made on Play and held, playing, until Stop.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public EmitterGameEvent PlayEvent = EmitterGameEvent.None;
        public EmitterGameEvent StopEvent = EmitterGameEvent.None;
        public bool AllowFadeout = true;
        public bool TriggerOnce;
        public bool Preload;
        public bool OverrideAttenuation;
        public float OverrideMinDistance = -1f;
        public float OverrideMaxDistance = -1f;
        public ParamRef[] Params = Array.Empty<ParamRef>();

        EventInstance m_Instance;
        bool m_HasTriggered;

        public EventInstance EventInstance => m_Instance;
        public EventDescription EventDescription => RuntimeManager.GetEventDescription(EventReference);
        public bool IsActive { get; private set; }

        public void Play()
        {
            if (TriggerOnce && m_HasTriggered) return;
            if (EventReference.IsNull) return;
            if (!m_Instance.isValid()) m_Instance = RuntimeManager.CreateInstance(EventReference);
            foreach (var p in Params) if (p != null) m_Instance.setParameterByName(p.Name, p.Value);
            RuntimeManager.AttachInstanceToGameObject(m_Instance, transform);
            m_Instance.start();
            m_HasTriggered = true;
            IsActive = true;
        }

        public void Stop()
        {
            IsActive = false;
            if (!m_Instance.isValid()) return;
            m_Instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            m_Instance.release();
            m_Instance.clearHandle();
        }

        public bool IsPlaying()
        {
            if (!m_Instance.isValid()) return false;
            m_Instance.getPlaybackState(out PLAYBACK_STATE state);
            return state != PLAYBACK_STATE.STOPPED;
        }

        public void SetParameter(string name, float value, bool ignoreseekspeed = false)
        {
            if (m_Instance.isValid()) m_Instance.setParameterByName(name, value, ignoreseekspeed);
        }
        public void SetParameter(PARAMETER_ID id, float value, bool ignoreseekspeed = false)
        {
            if (m_Instance.isValid()) m_Instance.setParameterByID(id, value, ignoreseekspeed);
        }

        protected virtual void Start() { if (PlayEvent == EmitterGameEvent.ObjectStart) Play(); }
        protected virtual void OnEnable() { if (PlayEvent == EmitterGameEvent.ObjectEnable) Play(); }
        protected virtual void OnDisable() { if (StopEvent == EmitterGameEvent.ObjectDisable) Stop(); }
        protected virtual void OnDestroy() { if (m_Instance.isValid()) Stop(); }
    }
}
