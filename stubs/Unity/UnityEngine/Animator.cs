// Stand-in for the Unity engine (UnityEngine.Animator, AnimatorStateInfo, AnimatorClipInfo, AnimatorControllerParameter,
// RuntimeAnimatorController, AnimatorOverrideController, StateMachineBehaviour, SharedBetweenAnimatorsAttribute): not
// the engine; no pose is evaluated, but the parameters the game sets are held and read back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Parameter values live in per-type dictionaries keyed by name hash, and StringToHash caches
    /// each name so NameOf can map a hash back. Play records one AnimatorStateInfo per layer, which
    /// GetCurrentAnimatorStateInfo returns unchanged.
    /// </summary>
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int m_ShortName;
        internal float m_NormalizedTime, m_Speed, m_Length;
        public int shortNameHash => m_ShortName;
        public int nameHash => m_ShortName;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;
        public float speedMultiplier => 1f;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip m_Clip;
        internal float m_Weight;
        public AnimationClip clip => m_Clip;
        public float weight => m_Weight;
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<string, AnimationClip> m_Overrides = new Dictionary<string, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimationClip this[string name]
        {
            get => m_Overrides.TryGetValue(name, out var c) ? c : null;
            set => m_Overrides[name] = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SharedBetweenAnimatorsAttribute : Attribute { }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateMachineEnter(Animator animator, int stateMachinePathHash) { }
        public virtual void OnStateMachineExit(Animator animator, int stateMachinePathHash) { }
    }

    /// <summary>Holds the parameters the game sets; plays no controller (there is none loaded).</summary>
    public class Animator : Behaviour
    {
        static readonly Dictionary<string, int> s_Hashes = new Dictionary<string, int>();

        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        readonly HashSet<int> m_Triggers = new HashSet<int>();
        readonly List<StateMachineBehaviour> m_Behaviours = new List<StateMachineBehaviour>();
        readonly Dictionary<int, AnimatorStateInfo> m_States = new Dictionary<int, AnimatorStateInfo>();

        /// <summary>Stable per name: a 32-bit FNV-1a of the UTF-16 code units.</summary>
        public static int StringToHash(string name)
        {
            if (name == null) return 0;
            lock (s_Hashes)
            {
                if (s_Hashes.TryGetValue(name, out int h)) return h;
                uint hash = 2166136261;
                foreach (char c in name) { hash ^= c; hash *= 16777619; }
                h = unchecked((int)hash);
                s_Hashes[name] = h;
                return h;
            }
        }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => runtimeAnimatorController != null;
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;
        public int parameterCount => parameters.Length;
        /// <summary>
        /// Lists only the float, int and bool values set so far, leaving out triggers and unset
        /// parameters, unlike Unity, which lists the controller's parameters.
        /// </summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                var list = new List<AnimatorControllerParameter>();
                foreach (var kv in m_Floats) list.Add(new AnimatorControllerParameter { name = NameOf(kv.Key), type = AnimatorControllerParameterType.Float });
                foreach (var kv in m_Ints) list.Add(new AnimatorControllerParameter { name = NameOf(kv.Key), type = AnimatorControllerParameterType.Int });
                foreach (var kv in m_Bools) list.Add(new AnimatorControllerParameter { name = NameOf(kv.Key), type = AnimatorControllerParameterType.Bool });
                return list.ToArray();
            }
        }

        static string NameOf(int hash)
        {
            lock (s_Hashes) foreach (var kv in s_Hashes) if (kv.Value == hash) return kv.Key;
            return hash.ToString();
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => m_Triggers.Add(id);

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, 0f);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, 0f);
        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            // Negative infinity restarts the state at 0 here, whereas in Unity it keeps the
            // current time of a state that is already playing.
            if (float.IsNegativeInfinity(normalizedTime)) normalizedTime = 0f;
            m_States[layer < 0 ? 0 : layer] = new AnimatorStateInfo { m_ShortName = stateNameHash, m_NormalizedTime = normalizedTime, m_Speed = 1f };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_States.TryGetValue(layerIndex, out var s) ? s : default;
        /// <summary>
        /// Always empty here, and HasState is always false, whereas Unity reports the clips and
        /// states of the loaded controller.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public bool HasState(int layerIndex, int stateID) => false;
        /// <summary>
        /// Update and Rebind do nothing here, whereas Unity's Update advances the controller by
        /// deltaTime and Rebind rebinds its animated properties.
        /// </summary>
        public void Update(float deltaTime) { }
        public void Rebind() { }

        public T GetBehaviour<T>() where T : StateMachineBehaviour
        {
            foreach (var b in m_Behaviours) if (b is T t) return t;
            return null;
        }
        public T[] GetBehaviours<T>() where T : StateMachineBehaviour
        {
            var list = new List<T>();
            foreach (var b in m_Behaviours) if (b is T t) list.Add(t);
            return list.ToArray();
        }
    }
}
