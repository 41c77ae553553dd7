// Stand-in for the Unity engine (UnityEngine.Animation, AnimationState, AnimationClip, PlayMode):
// not the engine; clips and states are held and their time runs while playing (in the frame loop), but no property
// is sampled.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps an AnimationState per clip name on each component. A static list of all Animation
    /// components is advanced in the LegacyAnimationUpdate step each frame. A state that does not
    /// loop is disabled and rewound once its time passes the clip end.
    /// </summary>
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public sealed class AnimationClip : Object
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> m_Curves =
            new List<(string, Type, string, AnimationCurve)>();
        float m_Length;

        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => m_Length;

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            m_Curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve == null) return;
            m_Curves.Add((relativePath, type, propertyName, curve));
            if (curve.length > 0) m_Length = Mathf.Max(m_Length, curve[curve.length - 1].time);
        }
    }

    public sealed class AnimationState
    {
        internal AnimationClip m_Clip;
        internal string m_Name;
        public bool enabled { get; set; }
        public float weight { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public float time { get; set; }
        public float normalizedTime
        {
            get => length > 0f ? time / length : 0f;
            set => time = value * length;
        }
        public float speed { get; set; } = 1f;
        public float length => m_Clip != null ? m_Clip.length : 0f;
        public int layer { get; set; }
        public AnimationClip clip => m_Clip;
        public string name { get => m_Name; set => m_Name = value; }
    }

    /// <summary>The legacy animation component: holds clips by name and advances the playing states' time each frame.</summary>
    public sealed class Animation : Behaviour, IEnumerable
    {
        static readonly List<Animation> s_All = new List<Animation>();
        static bool s_Hooked;
        readonly List<AnimationState> m_States = new List<AnimationState>();

        public Animation()
        {
            s_All.Add(this);
            if (s_Hooked) return;
            s_Hooked = true;
            UnityEngine.StandIn.Engine.SetBuiltIn(typeof(PlayerLoop.PreLateUpdate.LegacyAnimationUpdate), () =>
            {
                foreach (var a in s_All.ToArray())
                {
                    if (a == null) { s_All.Remove(a); continue; }
                    if (a.isActiveAndEnabled) a.Advance(Time.deltaTime);
                }
            });
        }

        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool isPlaying
        {
            get { foreach (var s in m_States) if (s.enabled) return true; return false; }
        }

        public AnimationState this[string name]
        {
            get { foreach (var s in m_States) if (s.m_Name == name) return s; return null; }
        }

        public AnimationClip GetClip(string name) => this[name]?.m_Clip;

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) return;
            m_States.RemoveAll(s => s.m_Name == newName);
            m_States.Add(new AnimationState { m_Clip = clip, m_Name = newName, wrapMode = clip.wrapMode });
        }

        public bool Play() => clip != null ? PlayState(FindByClip(clip)) : (m_States.Count > 0 && PlayState(m_States[0]));
        /// <summary>
        /// The mode is ignored here, because PlayState disables every other state, unlike Unity,
        /// where StopSameLayer leaves states on other layers playing.
        /// </summary>
        public bool Play(PlayMode mode) => Play();
        public bool Play(string animation) => PlayState(this[animation]);
        public bool Play(string animation, PlayMode mode) => Play(animation);

        AnimationState FindByClip(AnimationClip c)
        {
            foreach (var s in m_States) if (s.m_Clip == c) return s;
            var state = new AnimationState { m_Clip = c, m_Name = c.name };
            m_States.Add(state);
            return state;
        }

        bool PlayState(AnimationState state)
        {
            if (state == null) return false;
            foreach (var s in m_States) if (s != state) s.enabled = false;
            state.enabled = true;
            return true;
        }

        public void Stop() { foreach (var s in m_States) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public void Rewind() { foreach (var s in m_States) s.time = 0f; }
        /// <summary>
        /// Sample does nothing here, whereas Unity's Sample applies the current state to the
        /// object.
        /// </summary>
        public void Sample() { }
        public bool IsPlaying(string name) => this[name]?.enabled ?? false;
        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        void Advance(float dt)
        {
            foreach (var s in m_States)
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                var mode = s.wrapMode == WrapMode.Default ? wrapMode : s.wrapMode;
                if (mode == WrapMode.Loop || mode == WrapMode.PingPong || mode == WrapMode.ClampForever) continue;
                if ((s.speed >= 0f && s.time >= s.length) || (s.speed < 0f && s.time <= 0f))
                {
                    s.enabled = false;
                    s.time = 0f;
                }
            }
        }
    }
}
