// Stand-in for the Unity engine (UnityEngine.Playables.PlayableDirector): not the engine; nothing is animated, but
// while playing, the director's time advances in the frame loop (unless its update mode is Manual), wraps or stops
// at the asset's duration by its extrapolation mode, and played/paused/stopped are raised. A timeline's clip
// behaviours are played, paused and processed as the time crosses them.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour, IExposedPropertyTable
    {
        static readonly List<PlayableDirector> s_Playing = new List<PlayableDirector>();
        static bool s_Hooked;

        readonly Dictionary<Object, Object> m_Bindings = new Dictionary<Object, Object>();
        readonly Dictionary<PropertyName, Object> m_References = new Dictionary<PropertyName, Object>();
        PlayableGraph m_Graph;
        PlayState m_State = PlayState.Paused;
        bool m_Started;

        public PlayableAsset playableAsset { get; set; }
        public double time { get; set; }
        public double initialTime { get; set; }
        public bool playOnAwake { get; set; } = true;
        public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public PlayState state => m_State;
        public double duration => playableAsset != null ? playableAsset.duration : 0;
        public PlayableGraph playableGraph => m_Graph;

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
                if (d.m_State != PlayState.Playing || !d.isActiveAndEnabled) continue;
                float dt = d.timeUpdateMode switch
                {
                    DirectorUpdateMode.Manual => 0f,
                    DirectorUpdateMode.GameTime => Time.deltaTime,
                    _ => Time.unscaledDeltaTime,
                };
                if (d.timeUpdateMode == DirectorUpdateMode.Manual) continue;
                d.Advance(dt);
            }
        }

        void Advance(float dt)
        {
            time += dt;
            m_Graph.Evaluate(dt);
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

        void Sync(float dt) => m_Graph.SyncClips(time, dt, m_State == PlayState.Playing, n => GetGenericBinding(n.Track));

        public void Play()
        {
            Hook();
            if (playableAsset == null) return;
            if (!m_Graph.IsValid()) RebuildGraph();
            bool wasPlaying = m_State == PlayState.Playing;
            m_State = PlayState.Playing;
            m_Started = true;
            m_Graph.Play();
            if (!s_Playing.Contains(this)) s_Playing.Add(this);
            Sync(0f);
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
            time = initialTime;
            DestroyGraph();
            if (wasStarted) stopped?.Invoke(this);
        }

        void DestroyGraph()
        {
            if (m_Graph.IsValid()) m_Graph.Destroy();
            m_Graph = default;
        }

        /// <summary>Brings the clips to the current time (building the graph first if needed).</summary>
        public void Evaluate()
        {
            if (playableAsset == null) return;
            if (!m_Graph.IsValid()) RebuildGraph();
            Sync(0f);
        }
        public void DeferredEvaluate() => Evaluate();

        public void RebuildGraph()
        {
            DestroyGraph();
            if (playableAsset == null) return;
            m_Graph = PlayableGraph.Create(name);
            m_Graph.SetResolver(this);
            m_Graph.SetTimeUpdateMode(timeUpdateMode);
            playableAsset.CreatePlayable(m_Graph, gameObject);
            if (m_State == PlayState.Playing)
            {
                m_Graph.Play();
                Sync(0f);
            }
        }

        public void SetGenericBinding(Object key, Object value) { if (key != null) m_Bindings[key] = value; }
        public Object GetGenericBinding(Object key) => key != null && m_Bindings.TryGetValue(key, out var v) ? v : null;
        public void ClearGenericBinding(Object key) { if (key != null) m_Bindings.Remove(key); }

        public void SetReferenceValue(PropertyName id, Object value) => m_References[id] = value;
        public Object GetReferenceValue(PropertyName id, out bool idValid)
        {
            idValid = m_References.TryGetValue(id, out var v);
            return v;
        }
        public void ClearReferenceValue(PropertyName id) => m_References.Remove(id);
    }
}
