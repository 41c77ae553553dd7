// Stand-in for the Unity engine (UnityEngine.ParticleSystem, ParticleSystemRenderer): not the engine; a particle system
// keeps its play state and main-module settings and emits no particles.
using System;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemRenderMode { Billboard = 0, Mesh = 4, None = 5 }

    public sealed class ParticleSystem : Component
    {
        bool m_Playing, m_Paused, m_Emitting;
        readonly MainState m_Main = new MainState();
        readonly EmissionState m_Emission = new EmissionState();

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isStopped => !m_Playing;
        public bool isPaused => m_Paused;
        public float time { get; set; }
        public float totalTime => time;
        public uint randomSeed { get; set; }

        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Playing = true; m_Paused = false; m_Emitting = true; if (withChildren) ForChildren(p => p.Play(false)); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { m_Playing = false; m_Paused = false; m_Emitting = false; if (withChildren) ForChildren(p => p.Stop(false, stopBehavior)); }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { if (m_Playing) m_Paused = true; if (withChildren) ForChildren(p => p.Pause(false)); }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { if (withChildren) ForChildren(p => p.Clear(false)); }
        public new bool IsAlive() => IsAlive(true);
        /// <summary>
        /// Here IsAlive only reports the play flag and ignores withChildren; Unity reports whether
        /// live particles remain or more will be emitted.
        /// </summary>
        public new bool IsAlive(bool withChildren) => m_Playing;
        /// <summary>
        /// Emit does nothing here; in Unity it emits count particles at once.
        /// </summary>
        public void Emit(int count) { }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { time = restart ? t : time + t; }
        void ForChildren(Action<ParticleSystem> a)
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true))
                if (p != this) a(p);
        }

        public MainModule main => new MainModule(m_Main);
        public EmissionModule emission => new EmissionModule(m_Emission);

        internal sealed class MainState
        {
            public float duration = 5f, startDelay, startLifetime = 5f, startSpeed = 5f, startSize = 1f, simulationSpeed = 1f, gravityModifier;
            public bool loop = true, playOnAwake = true, prewarm;
        }
        internal sealed class EmissionState { public bool enabled = true; public float rateOverTime = 10f, rateOverDistance; }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) { this = default; mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMin = constant; constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) { this = default; mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            /// <summary>
            /// Evaluate always returns constant here, ignoring mode, curve and time; in Unity the
            /// result depends on the mode.
            /// </summary>
            public float Evaluate(float time) => constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            readonly MainState s;
            internal MainModule(MainState s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            /// <summary>
            /// Only the constant is kept here, so the mode, range and curve of the assigned value
            /// are lost; Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value.constant; }
            public float simulationSpeed { get => s.simulationSpeed; set => s.simulationSpeed = value; }
        }

        public struct EmissionModule
        {
            readonly EmissionState s;
            internal EmissionModule(EmissionState s) { this.s = s; }
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
    }
}
