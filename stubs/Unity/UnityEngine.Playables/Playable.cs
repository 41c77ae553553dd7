// Stand-in for the Unity engine (UnityEngine.Playables: Playable, PlayableGraph, ScriptPlayable<T>, PlayableBehaviour,
// PlayableAsset, FrameData, PlayState, DirectorWrapMode, DirectorUpdateMode): not the engine; a graph holds the
// playables made in it with their behaviours and times, and calls the behaviours of timeline clips as a director's
// time crosses them; nothing is animated or heard.
using System;
using System.Collections.Generic;

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1, Delayed = 2 }
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    public interface IPlayable { PlayableHandle GetHandle(); }

    public interface IPlayableBehaviour
    {
        void OnGraphStart(Playable playable);
        void OnGraphStop(Playable playable);
        void OnPlayableCreate(Playable playable);
        void OnPlayableDestroy(Playable playable);
        void OnBehaviourPlay(Playable playable, FrameData info);
        void OnBehaviourPause(Playable playable, FrameData info);
        void PrepareFrame(Playable playable, FrameData info);
        void ProcessFrame(Playable playable, FrameData info, object playerData);
    }

    public interface IPlayableAsset
    {
        Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        double duration { get; }
    }

    /// <summary>The per-playable record a graph holds; a Playable is a handle to one.</summary>
    internal sealed class PlayableNode
    {
        public PlayableGraph.GraphData Graph;
        public object Behaviour;
        public double Time, Duration = double.MaxValue;
        public bool Destroyed;
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public PlayableNode Output;
        // A timeline clip's playable: its span on the timeline, its track, and whether its behaviour is playing.
        public double ClipStart = double.NaN, ClipEnd;
        public bool ClipActive;
        public Object Track;
    }

    public struct PlayableHandle : IEquatable<PlayableHandle>
    {
        internal PlayableNode m_Node;
        public static PlayableHandle Null => default;
        public bool IsValid() => m_Node != null && !m_Node.Destroyed;
        public bool Equals(PlayableHandle other) => m_Node == other.m_Node;
        public override bool Equals(object obj) => obj is PlayableHandle h && Equals(h);
        public override int GetHashCode() => m_Node?.GetHashCode() ?? 0;
        public static bool operator ==(PlayableHandle a, PlayableHandle b) => a.m_Node == b.m_Node;
        public static bool operator !=(PlayableHandle a, PlayableHandle b) => a.m_Node != b.m_Node;
    }

    public struct Playable : IPlayable, IEquatable<Playable>
    {
        internal PlayableHandle m_Handle;
        internal Playable(PlayableHandle handle) { m_Handle = handle; }
        internal Playable(PlayableNode node) { m_Handle = new PlayableHandle { m_Node = node }; }
        public static Playable Null => default;
        /// <summary>
        /// inputCount is ignored, so the playable starts with no inputs; Unity creates that many
        /// empty input ports.
        /// </summary>
        public static Playable Create(PlayableGraph graph, int inputCount = 0) => new Playable(graph.CreateNode(null));
        public PlayableHandle GetHandle() => m_Handle;
        public bool Equals(Playable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Playable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
        public static bool operator ==(Playable a, Playable b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Playable a, Playable b) => a.m_Handle != b.m_Handle;
    }

    public struct ScriptPlayable<T> : IPlayable, IEquatable<ScriptPlayable<T>> where T : class, IPlayableBehaviour, new()
    {
        internal PlayableHandle m_Handle;
        internal ScriptPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static ScriptPlayable<T> Null => default;
        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, new T(), inputCount);
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            // The template itself becomes the behaviour, so later changes to it show in this
            // playable; Unity instead clones the template for each playable it makes.
            T behaviour = template ?? new T();
            var p = new ScriptPlayable<T>(graph.CreateNode(behaviour));
            behaviour.OnPlayableCreate(p);
            return p;
        }
        public PlayableHandle GetHandle() => m_Handle;
        public T GetBehaviour() => m_Handle.m_Node?.Behaviour as T;
        public bool Equals(ScriptPlayable<T> other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is ScriptPlayable<T> p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
        public static implicit operator Playable(ScriptPlayable<T> p) => new Playable(p.m_Handle);
        public static explicit operator ScriptPlayable<T>(Playable p) => new ScriptPlayable<T>(p.m_Handle);
    }

    public static class PlayableExtensions
    {
        static PlayableNode N<U>(U p) where U : struct, IPlayable => p.GetHandle().m_Node;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null || n.Destroyed) return;
            n.Destroyed = true;
            (n.Behaviour as IPlayableBehaviour)?.OnPlayableDestroy(new Playable(n));
        }
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.Time ?? 0;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Time = value; }
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable)?.Duration ?? 0;
        /// <summary>
        /// sourceOutputIndex and weight are ignored here, whereas Unity connects that output port
        /// of the source and stores the input's weight.
        /// </summary>
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable);
            var s = N(sourcePlayable);
            if (n == null) return -1;
            n.Inputs.Add(s);
            if (s != null) s.Output = n;
            return n.Inputs.Count - 1;
        }
    }

    public struct FrameData
    {
        public enum EvaluationType { Evaluate = 0, Playback = 1 }
        internal float m_DeltaTime, m_Weight;
        internal ulong m_FrameId;
        internal EvaluationType m_EvaluationType;
        public ulong frameId => m_FrameId;
        public float deltaTime => m_DeltaTime;
        public float weight => m_Weight;
    }

    /// <summary>A graph made by a director: holds its playables and whether it plays.</summary>
    public struct PlayableGraph
    {
        internal sealed class GraphData
        {
            public bool Playing, Destroyed;
            public readonly List<PlayableNode> Nodes = new List<PlayableNode>();
        }

        internal GraphData m_Data;
        internal PlayableGraph(GraphData data) { m_Data = data; }

        public static PlayableGraph Create() => new PlayableGraph(new GraphData());
        /// <summary>
        /// The name is dropped here, while Unity keeps it as the graph's name.
        /// </summary>
        public static PlayableGraph Create(string name) => Create();

        internal PlayableHandle CreateNode(object behaviour)
        {
            var node = new PlayableNode { Graph = m_Data, Behaviour = behaviour };
            m_Data?.Nodes.Add(node);
            return new PlayableHandle { m_Node = node };
        }

        public bool IsValid() => m_Data != null && !m_Data.Destroyed;
        public bool IsPlaying() => m_Data != null && m_Data.Playing;

        public void Play()
        {
            if (m_Data == null || m_Data.Playing) return;
            m_Data.Playing = true;
            foreach (var n in m_Data.Nodes.ToArray())
                (n.Behaviour as IPlayableBehaviour)?.OnGraphStart(new Playable(n));
        }

        public void Stop()
        {
            if (m_Data == null || !m_Data.Playing) return;
            m_Data.Playing = false;
            foreach (var n in m_Data.Nodes.ToArray())
                (n.Behaviour as IPlayableBehaviour)?.OnGraphStop(new Playable(n));
        }

        public void Destroy()
        {
            if (m_Data == null || m_Data.Destroyed) return;
            Stop();
            foreach (var n in m_Data.Nodes.ToArray()) new Playable(n).Destroy();
            m_Data.Destroyed = true;
        }

        /// <summary>Marks a playable as a timeline clip of a track, spanning [start, end).</summary>
        internal static void SetClip(Playable playable, Object track, double start, double end)
        {
            var n = playable.m_Handle.m_Node;
            if (n == null) return;
            n.Track = track;
            n.ClipStart = start;
            n.ClipEnd = end;
            n.Duration = end - start;
        }

        /// <summary>Brings the clips' behaviours to the timeline time: Play on entering a clip while playing, Pause on
        /// leaving it (or when playback pauses or stops), and PrepareFrame/ProcessFrame for the clips under the time.</summary>
        internal void SyncClips(double time, float deltaTime, bool playing, Func<Object, object> playerData)
        {
            if (m_Data == null) return;
            foreach (var n in m_Data.Nodes.ToArray())
            {
                // Only timeline clip playables with a behaviour are evaluated here; other
                // playables never get PrepareFrame or ProcessFrame, whereas Unity evaluates every
                // playable reached from the graph's outputs.
                if (n.Destroyed || double.IsNaN(n.ClipStart) || !(n.Behaviour is IPlayableBehaviour b)) continue;
                var p = new Playable(n);
                bool inside = time >= n.ClipStart && time < n.ClipEnd;
                // The weight is always 1 here, not the weight passed down through mixers as in
                // Unity.
                var info = new FrameData
                {
                    m_DeltaTime = deltaTime, m_Weight = 1f, m_FrameId = (ulong)Time.frameCount,
                    m_EvaluationType = playing ? FrameData.EvaluationType.Playback : FrameData.EvaluationType.Evaluate,
                };
                if (inside) n.Time = time - n.ClipStart;
                if (playing && inside && !n.ClipActive) { n.ClipActive = true; b.OnBehaviourPlay(p, info); }
                else if ((!playing || !inside) && n.ClipActive) { n.ClipActive = false; b.OnBehaviourPause(p, info); }
                if (inside)
                {
                    b.PrepareFrame(p, info);
                    b.ProcessFrame(p, info, playerData?.Invoke(n.Track));
                }
            }
        }
    }

    public abstract class PlayableBehaviour : IPlayableBehaviour, ICloneable
    {
        public virtual void OnGraphStart(Playable playable) { }
        public virtual void OnGraphStop(Playable playable) { }
        public virtual void OnPlayableCreate(Playable playable) { }
        public virtual void OnPlayableDestroy(Playable playable) { }
        public virtual void OnBehaviourPlay(Playable playable, FrameData info) { }
        public virtual void OnBehaviourPause(Playable playable, FrameData info) { }
        public virtual void PrepareFrame(Playable playable, FrameData info) { }
        public virtual void ProcessFrame(Playable playable, FrameData info, object playerData) { }
        public virtual object Clone() => MemberwiseClone();
    }

    public abstract class PlayableAsset : ScriptableObject, IPlayableAsset
    {
        public abstract Playable CreatePlayable(PlayableGraph graph, GameObject owner);
        public virtual double duration => double.PositiveInfinity;
    }
}
