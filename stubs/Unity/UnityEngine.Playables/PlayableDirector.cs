// Stand-in for the Unity engine (UnityEngine.Playables.PlayableDirector): not the engine; nothing is animated, but
// while playing, the director's time advances in the frame loop (unless its update mode is Manual), wraps, holds or
// stops at the asset's duration by its extrapolation mode, and played/paused/stopped are raised. A timeline's clip
// behaviours are played, paused and processed as the time crosses them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Play hooks Tick into the DirectorUpdate step and adds the director to a static list that
    /// Tick walks each frame; Advance moves the time, applies the wrap mode and calls Sync, which
    /// passes the graph the time, delta, play flag and GetGenericBinding. Stop and a changed asset
    /// destroy the graph, which Play or Evaluate rebuild.
    /// </summary>
    public class PlayableDirector : Behaviour
    {
        static readonly List<PlayableDirector> s_Playing = new List<PlayableDirector>();
        static bool s_Hooked;

        readonly Dictionary<Object, Object> m_Bindings = new Dictionary<Object, Object>();
        PlayableGraph m_Graph;
        PlayState m_State = PlayState.Paused;
        bool m_Started;

        public PlayableAsset playableAsset { get; set; }
        public double time { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public PlayState state => m_State;
        public double duration => playableAsset != null ? playableAsset.duration : 0;

        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            UnityEngine.StandIn.Engine.SetBuiltIn(typeof(PlayerLoop.Update.DirectorUpdate), Tick);
        }

        static void Tick()
        {
            foreach (var d in s_Playing.ToArray())
            {
                if (d == null) { s_Playing.Remove(d); continue; }
                if (d.m_State != PlayState.Playing || !d.isActiveAndEnabled || d.timeUpdateMode == DirectorUpdateMode.Manual) continue;
                // Every mode other than GameTime and Manual advances by Time.unscaledDeltaTime
                // here, so DSPClock follows unscaled frame time rather than the audio DSP clock,
                // as it does in Unity.
                d.Advance(d.timeUpdateMode == DirectorUpdateMode.GameTime ? Time.deltaTime : Time.unscaledDeltaTime);
            }
        }

        void Advance(float dt)
        {
            time += dt;
            double length = duration;
            if (time >= length)
            {
                switch (extrapolationMode)
                {
                    case DirectorWrapMode.Loop:
                        time = length > 0 ? time % length : 0;
                        break;
                    case DirectorWrapMode.Hold:
                        time = length;
                        break;
                    default:
                        Stop();
                        return;
                }
            }
            Sync(dt);
        }

        void Sync(float dt) => m_Graph.SyncClips(time, dt, m_State == PlayState.Playing, GetGenericBinding);

        public void Play()
        {
            Hook();
            if (playableAsset == null) return;
            bool wasPlaying = m_State == PlayState.Playing;
            m_State = PlayState.Playing;
            m_Started = true;
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            if (!m_Graph.IsValid()) RebuildGraph(); // plays the new graph
            else { m_Graph.Play(); Sync(0f); }
            if (!wasPlaying) played?.Invoke(this);
        }

        public void Play(PlayableAsset asset)
        {
            if (asset != playableAsset) { DestroyGraph(); playableAsset = asset; }
            Play();
        }

        public void Play(PlayableAsset asset, DirectorWrapMode mode)
        {
            extrapolationMode = mode;
            Play(asset);
        }

        public void Pause()
        {
            if (m_State != PlayState.Playing) return;
            m_State = PlayState.Paused;
            Sync(0f);
            paused?.Invoke(this);
        }

        public void Resume()
        {
            if (!m_Started || m_State == PlayState.Playing) return;
            m_State = PlayState.Playing;
            Sync(0f);
            played?.Invoke(this);
        }

        public void Stop()
        {
            s_Playing.Remove(this);
            bool wasStarted = m_Started;
            m_Started = false;
            m_State = PlayState.Paused;
            Sync(0f);
            time = 0;
            DestroyGraph();
            if (wasStarted) stopped?.Invoke(this);
        }

        /// <summary>Brings the clips to the current time (building the graph first if needed).</summary>
        public void Evaluate()
        {
            if (playableAsset == null) return;
            if (!m_Graph.IsValid()) RebuildGraph();
            Sync(0f);
        }

        public void RebuildGraph()
        {
            DestroyGraph();
            if (playableAsset == null) return;
            m_Graph = PlayableGraph.Create(name);
            playableAsset.CreatePlayable(m_Graph, gameObject);
            if (m_State == PlayState.Playing)
            {
                m_Graph.Play();
                Sync(0f);
            }
        }

        void DestroyGraph()
        {
            if (m_Graph.IsValid()) m_Graph.Destroy();
            m_Graph = default;
        }

        public void SetGenericBinding(Object key, Object value) { if (key != null) m_Bindings[key] = value; }
        public Object GetGenericBinding(Object key) => key != null && m_Bindings.TryGetValue(key, out var v) ? v : null;
        public void ClearGenericBinding(Object key) { if (key != null) m_Bindings.Remove(key); }
    }
}
