// Stand-in for the FMOD for Unity integration (FMODUnity: RuntimeManager, RuntimeUtils, EventReference,
// StudioEventEmitter, EventRefAttribute, BankRefAttribute, ParamRef, EventNotFoundException, BankLoadException): not
// FMOD; no sound device. Banks "load" at once (their names are held), every event path resolves to a GUID stable
// per path, and instances hold their parameters and playback state.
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
    public struct EventReference
    {
        public GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull;
        public override string ToString() => string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
    }

    [Serializable]
    public class ParamRef
    {
        public string Name;
        public float Value;
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(string path) : base("[FMOD] Event not found: " + path) { }
    }

    /// <summary>Thrown when a bank fails to load; with no bank files to read, the stand-in never throws it.</summary>
    public class BankLoadException : Exception
    {
        public BankLoadException(string path, RESULT result) : base($"[FMOD] Could not load bank '{path}': {result}") { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EventRefAttribute : PropertyAttribute
    {
        public string MigrateTo { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class BankRefAttribute : PropertyAttribute { }

    public static class RuntimeUtils
    {
        static VECTOR ToFMODVector(Vector3 v) => new VECTOR { x = v.x, y = v.y, z = v.z };

        /// <summary>The pose of the transform; the velocity source (a rigidbody or a velocity recorder) is not read.</summary>
        public static ATTRIBUTES_3D To3DAttributes(this Transform transform, object velocitySource = null) => new ATTRIBUTES_3D
        {
            position = ToFMODVector(transform.position),
            forward = ToFMODVector(transform.forward),
            up = ToFMODVector(transform.up),
        };
    }

    /// <summary>The FMOD runtime: always initialized, with no output device.</summary>
    public class RuntimeManager : MonoBehaviour
    {
        static readonly HashSet<string> s_Banks = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<IntPtr, Transform> s_Attached = new Dictionary<IntPtr, Transform>();

        public static bool IsInitialized => true;
        public static bool IsPaused { get; private set; }
        public static FMOD.System CoreSystem => new FMOD.System { handle = new IntPtr(1) };

        public static void LoadBank(string bankName, bool loadSamples = false) { if (!string.IsNullOrEmpty(bankName)) s_Banks.Add(bankName); }
        public static void UnloadBank(string bankName) => s_Banks.Remove(bankName ?? "");
        public static bool HasBankLoaded(string loadedBank) => loadedBank != null && s_Banks.Contains(loadedBank);
        public static bool AnyBankLoading() => false;

        /// <summary>A GUID stable per path (a hash of it), as if every path named an event of the built banks.</summary>
        public static GUID PathToGUID(string path)
        {
            if (string.IsNullOrEmpty(path)) return default;
            if (path.StartsWith("{", StringComparison.Ordinal) && Guid.TryParse(path, out Guid parsed)) return new GUID(parsed);
            using var md5 = MD5.Create();
            return new GUID(new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(path))));
        }

        public static EventReference PathToEventReference(string path) => new EventReference { Path = path, Guid = PathToGUID(path) };

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            if (eventReference.IsNull) throw new EventNotFoundException(eventReference.Path ?? "");
            return EventDescription.For(eventReference.Path, eventReference.Guid).CreateInstance();
        }

        public static EventInstance CreateInstance(GUID guid) => CreateInstance(new EventReference { Guid = guid });

        public static EventInstance CreateInstance(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new EventNotFoundException(path ?? "");
            return CreateInstance(PathToEventReference(path));
        }

        /// <summary>Sets the instance's 3D attributes from the transform; body is a rigidbody or a velocity recorder (not read).</summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, object body = null)
        {
            if (!instance.isValid()) return;
            s_Attached[instance.handle] = transform;
            if (transform != null) instance.set3DAttributes(transform.To3DAttributes());
        }

        public static void DetachInstanceFromGameObject(EventInstance instance) => s_Attached.Remove(instance.handle);

        public static VCA GetVCA(string path) => new VCA { handle = MixerStrips.For("vca", path ?? "") };

        public static void PauseAllEvents(bool paused) => IsPaused = paused;
    }

    /// <summary>Plays its event reference: an instance is made on Play and held, playing, until Stop.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public bool AllowFadeout = true;

        EventInstance m_Instance;

        public EventInstance EventInstance => m_Instance;

        public void Play()
        {
            if (EventReference.IsNull) return;
            if (!m_Instance.isValid()) m_Instance = RuntimeManager.CreateInstance(EventReference);
            RuntimeManager.AttachInstanceToGameObject(m_Instance, transform);
            m_Instance.start();
        }

        public void Stop()
        {
            if (!m_Instance.isValid()) return;
            m_Instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            RuntimeManager.DetachInstanceFromGameObject(m_Instance);
            m_Instance.release();
            m_Instance.clearHandle();
        }

        public bool IsPlaying()
        {
            if (!m_Instance.isValid()) return false;
            m_Instance.getPlaybackState(out PLAYBACK_STATE state);
            return state != PLAYBACK_STATE.STOPPED;
        }

        void OnDestroy() => Stop();
    }
}
