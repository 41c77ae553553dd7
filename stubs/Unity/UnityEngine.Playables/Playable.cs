// Stand-in for the Unity engine (UnityEngine.Playables: Playable, PlayableGraph, ScriptPlayable<T>, PlayableBehaviour,
// PlayableAsset, FrameData, PlayState, PlayableOutput, INotification, INotificationReceiver...): not the engine; a graph
// holds the playables made in it with their behaviours, times and play states; nothing is animated or heard.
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
        IEnumerable<PlayableBinding> outputs { get; }
    }
    public interface INotification { PropertyName id { get; } }
    public interface INotificationReceiver { void OnNotify(Playable origin, INotification notification, object context); }
    public interface IExposedPropertyTable
    {
        void SetReferenceValue(PropertyName id, Object value);
        Object GetReferenceValue(PropertyName id, out bool idValid);
        void ClearReferenceValue(PropertyName id);
    }

    public struct PropertyName : IEquatable<PropertyName>
    {
        readonly int m_Id;
        public PropertyName(string name) { m_Id = name == null ? 0 : Animator.StringToHash(name); }
        public static implicit operator PropertyName(string name) => new PropertyName(name);
        public static bool IsNullOrEmpty(PropertyName prop) => prop.m_Id == 0;
        public bool Equals(PropertyName other) => m_Id == other.m_Id;
        public override bool Equals(object obj) => obj is PropertyName p && Equals(p);
        public override int GetHashCode() => m_Id;
        public static bool operator ==(PropertyName a, PropertyName b) => a.m_Id == b.m_Id;
        public static bool operator !=(PropertyName a, PropertyName b) => a.m_Id != b.m_Id;
    }

    /// <summary>The per-playable record a graph holds; a Playable is a handle to one.</summary>
    internal sealed class PlayableNode
    {
        public PlayableGraph.GraphData Graph;
        public object Behaviour;
        public double Time, Duration = double.MaxValue;
        public double Speed = 1;
        public PlayState State = PlayState.Playing;
        public bool Destroyed;
        public readonly List<PlayableNode> Inputs = new List<PlayableNode>();
        public readonly List<float> Weights = new List<float>();
        public PlayableNode Output;
        // A timeline clip's playable: its span on the timeline, and whether its behaviour is playing.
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
        public static Playable Null => default;
        public static Playable Create(PlayableGraph graph, int inputCount = 0) => new Playable(graph.CreateNode(null, inputCount));
        public PlayableHandle GetHandle() => m_Handle;
        public bool IsNull() => !m_Handle.IsValid();
        public bool Equals(Playable other) => m_Handle == other.m_Handle;
        public override bool Equals(object obj) => obj is Playable p && Equals(p);
        public override int GetHashCode() => m_Handle.GetHashCode();
        public static bool operator ==(Playable a, Playable b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Playable a, Playable b) => a.m_Handle != b.m_Handle;
        public Type GetPlayableType() => m_Handle.m_Node?.Behaviour?.GetType();
    }

    public struct ScriptPlayable<T> : IPlayable, IEquatable<ScriptPlayable<T>> where T : class, IPlayableBehaviour, new()
    {
        internal PlayableHandle m_Handle;
        internal ScriptPlayable(PlayableHandle handle) { m_Handle = handle; }
        public static ScriptPlayable<T> Null => default;
        public static ScriptPlayable<T> Create(PlayableGraph graph, int inputCount = 0) => Create(graph, new T(), inputCount);
        public static ScriptPlayable<T> Create(PlayableGraph graph, T template, int inputCount = 0)
        {
            var p = new ScriptPlayable<T>(graph.CreateNode(template ?? new T(), inputCount));
            (template ?? (T)p.m_Handle.m_Node.Behaviour).OnPlayableCreate(p);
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
        public static bool IsNull<U>(this U playable) where U : struct, IPlayable => !playable.GetHandle().IsValid();
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null || n.Destroyed) return;
            n.Destroyed = true;
            (n.Behaviour as IPlayableBehaviour)?.OnPlayableDestroy(new Playable(playable.GetHandle()));
        }
        public static PlayableGraph GetGraph<U>(this U playable) where U : struct, IPlayable => new PlayableGraph(N(playable)?.Graph);
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.Time ?? 0;
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Time = value; }
        public static double GetDuration<U>(this U playable) where U : struct, IPlayable => N(playable)?.Duration ?? 0;
        public static void SetDuration<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Duration = value; }
        public static double GetSpeed<U>(this U playable) where U : struct, IPlayable => N(playable)?.Speed ?? 0;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Speed = value; }
        public static PlayState GetPlayState<U>(this U playable) where U : struct, IPlayable => N(playable)?.State ?? PlayState.Paused;
        public static void Play<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.State = PlayState.Playing; }
        public static void Pause<U>(this U playable) where U : struct, IPlayable { var n = N(playable); if (n != null) n.State = PlayState.Paused; }
        public static bool IsDone<U>(this U playable) where U : struct, IPlayable { var n = N(playable); return n != null && n.Time >= n.Duration; }
        public static int GetInputCount<U>(this U playable) where U : struct, IPlayable => N(playable)?.Inputs.Count ?? 0;
        public static void SetInputCount<U>(this U playable, int value) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null) return;
            while (n.Inputs.Count < value) { n.Inputs.Add(null); n.Weights.Add(0f); }
            while (n.Inputs.Count > value) { n.Inputs.RemoveAt(n.Inputs.Count - 1); n.Weights.RemoveAt(n.Weights.Count - 1); }
        }
        public static Playable GetInput<U>(this U playable, int inputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputPort >= 0 && inputPort < n.Inputs.Count && n.Inputs[inputPort] != null
                ? new Playable(new PlayableHandle { m_Node = n.Inputs[inputPort] }) : Playable.Null;
        }
        public static Playable GetOutput<U>(this U playable, int outputPort) where U : struct, IPlayable
        {
            var n = N(playable);
            return n?.Output != null ? new Playable(new PlayableHandle { m_Node = n.Output }) : Playable.Null;
        }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.Weights.Count ? n.Weights[inputIndex] : 0f;
        }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n != null && inputIndex >= 0 && inputIndex < n.Weights.Count) n.Weights[inputIndex] = weight;
        }
        public static void ConnectInput<U, V>(this U playable, int inputIndex, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            var n = N(playable);
            var s = N(sourcePlayable);
            if (n == null) return;
            if (inputIndex >= n.Inputs.Count) SetInputCount(playable, inputIndex + 1);
            n.Inputs[inputIndex] = s;
            n.Weights[inputIndex] = weight;
            if (s != null) s.Output = n;
        }
        public static int AddInput<U, V>(this U playable, V sourcePlayable, int sourceOutputIndex, float weight = 0f)
            where U : struct, IPlayable where V : struct, IPlayable
        {
            int index = GetInputCount(playable);
            ConnectInput(playable, index, sourcePlayable, sourceOutputIndex, weight);
            return index;
        }
    }

    public struct FrameData
    {
        public enum EvaluationType { Evaluate = 0, Playback = 1 }
        internal float m_DeltaTime, m_Weight, m_EffectiveWeight;
        internal ulong m_FrameId;
        internal EvaluationType m_EvaluationType;
        internal PlayableOutput m_Output;
        public ulong frameId => m_FrameId;
        public float deltaTime => m_DeltaTime;
        public float weight => m_Weight;
        public float effectiveWeight => m_EffectiveWeight;
        public float effectiveParentSpeed => 1f;
        public float effectiveSpeed => 1f;
        public EvaluationType evaluationType => m_EvaluationType;
        public bool seekOccurred => false;
        public bool timeLooped => false;
        public bool timeHeld => false;
        public PlayableOutput output => m_Output;
        public PlayState effectivePlayState => PlayState.Playing;
    }

    public struct PlayableOutput : IEquatable<PlayableOutput>
    {
        internal object m_Target;
        internal Object m_UserData;
        internal Playable m_Source;
        public static PlayableOutput Null => default;
        public bool IsOutputNull() => m_Target == null && m_Source == Playable.Null;
        public bool IsOutputValid() => !IsOutputNull();
        public Object GetUserData() => m_UserData;
        public void SetUserData(Object value) => m_UserData = value;
        public Playable GetSourcePlayable() => m_Source;
        public bool Equals(PlayableOutput other) => Equals(m_Target, other.m_Target) && m_Source == other.m_Source;
        public override bool Equals(object obj) => obj is PlayableOutput o && Equals(o);
        public override int GetHashCode() => m_Source.GetHashCode();
    }

    public struct PlayableBinding
    {
        public static readonly PlayableBinding[] None = new PlayableBinding[0];
        public static readonly double DefaultDuration = double.PositiveInfinity;
        public string streamName { get; set; }
        public Object sourceObject { get; set; }
        public Type outputTargetType { get; internal set; }
    }

    /// <summary>A graph made by a director or by the game: holds its playables and its play state.</summary>
    public struct PlayableGraph
    {
        internal sealed class GraphData
        {
            public string Name;
            public bool Playing, Destroyed;
            public DirectorUpdateMode UpdateMode = DirectorUpdateMode.GameTime;
            public IExposedPropertyTable Resolver;
            public readonly List<PlayableNode> Nodes = new List<PlayableNode>();
            public readonly List<PlayableOutput> Outputs = new List<PlayableOutput>();
        }

        internal GraphData m_Data;
        internal PlayableGraph(GraphData data) { m_Data = data; }

        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph(new GraphData { Name = name });

        internal PlayableHandle CreateNode(object behaviour, int inputCount)
        {
            var node = new PlayableNode { Graph = m_Data, Behaviour = behaviour };
            for (int i = 0; i < inputCount; i++) { node.Inputs.Add(null); node.Weights.Add(0f); }
            m_Data?.Nodes.Add(node);
            return new PlayableHandle { m_Node = node };
        }

        public bool IsValid() => m_Data != null && !m_Data.Destroyed;
        public bool IsPlaying() => m_Data != null && m_Data.Playing;
        public bool IsDone() => false;
        public string GetEditorName() => m_Data?.Name;
        public IExposedPropertyTable GetResolver() => m_Data?.Resolver;
        public DirectorUpdateMode GetTimeUpdateMode() => m_Data?.UpdateMode ?? DirectorUpdateMode.GameTime;
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (m_Data != null) m_Data.UpdateMode = value; }
        public void SetResolver(IExposedPropertyTable value) { if (m_Data != null) m_Data.Resolver = value; }
        public int GetPlayableCount() => m_Data?.Nodes.Count ?? 0;
        public int GetRootPlayableCount() => m_Data?.Nodes.FindAll(n => n.Output == null).Count ?? 0;
        public Playable GetRootPlayable(int index)
        {
            var roots = m_Data?.Nodes.FindAll(n => n.Output == null);
            return roots != null && index >= 0 && index < roots.Count ? new Playable(new PlayableHandle { m_Node = roots[index] }) : Playable.Null;
        }
        public int GetOutputCount() => m_Data?.Outputs.Count ?? 0;
        public PlayableOutput GetOutput(int index) => m_Data != null && index >= 0 && index < m_Data.Outputs.Count ? m_Data.Outputs[index] : PlayableOutput.Null;

        public void Play()
        {
            if (m_Data == null || m_Data.Playing) return;
            m_Data.Playing = true;
            foreach (var n in m_Data.Nodes.ToArray())
                (n.Behaviour as IPlayableBehaviour)?.OnGraphStart(new Playable(new PlayableHandle { m_Node = n }));
        }
        public void Stop()
        {
            if (m_Data == null || !m_Data.Playing) return;
            m_Data.Playing = false;
            foreach (var n in m_Data.Nodes.ToArray())
                (n.Behaviour as IPlayableBehaviour)?.OnGraphStop(new Playable(new PlayableHandle { m_Node = n }));
        }
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime)
        {
            if (m_Data == null) return;
            foreach (var n in m_Data.Nodes.ToArray())
                if (!n.Destroyed && n.State == PlayState.Playing) n.Time += deltaTime * n.Speed;
        }
        public void Destroy()
        {
            if (m_Data == null || m_Data.Destroyed) return;
            Stop();
            foreach (var n in m_Data.Nodes.ToArray())
                if (!n.Destroyed) new Playable(new PlayableHandle { m_Node = n }).Destroy();
            m_Data.Destroyed = true;
        }
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable => playable.Destroy();

        /// <summary>Marks a playable as a timeline clip spanning [start, end).</summary>
        internal static void SetClipSpan(Playable playable, double start, double end)
        {
            var n = playable.m_Handle.m_Node;
            if (n == null) return;
            n.ClipStart = start;
            n.ClipEnd = end;
        }

        /// <summary>Brings the clips' behaviours to the timeline time: Play on entering a clip while playing, Pause on
        /// leaving it (or when playback pauses or stops), and PrepareFrame/ProcessFrame for the clips under the time.</summary>
        internal void SyncClips(double time, float deltaTime, bool playing, Func<PlayableNode, object> playerData)
        {
            if (m_Data == null) return;
            foreach (var n in m_Data.Nodes.ToArray())
            {
                if (n.Destroyed || double.IsNaN(n.ClipStart) || !(n.Behaviour is IPlayableBehaviour b)) continue;
                var p = new Playable(new PlayableHandle { m_Node = n });
                bool inside = time >= n.ClipStart && time < n.ClipEnd;
                var info = new FrameData { m_DeltaTime = deltaTime, m_Weight = 1f, m_EffectiveWeight = 1f, m_FrameId = (ulong)Time.frameCount,
                    m_EvaluationType = playing ? FrameData.EvaluationType.Playback : FrameData.EvaluationType.Evaluate };
                if (inside) n.Time = time - n.ClipStart;
                if (playing && inside && !n.ClipActive) { n.ClipActive = true; b.OnBehaviourPlay(p, info); }
                else if ((!playing || !inside) && n.ClipActive) { n.ClipActive = false; b.OnBehaviourPause(p, info); }
                if (inside)
                {
                    b.PrepareFrame(p, info);
                    b.ProcessFrame(p, info, playerData?.Invoke(n));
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
        public virtual double duration => PlayableBinding.DefaultDuration;
        public virtual IEnumerable<PlayableBinding> outputs => PlayableBinding.None;
    }

    public struct ExposedReference<T> where T : Object
    {
        public PropertyName exposedName;
        public Object defaultValue;
        public T Resolve(IExposedPropertyTable resolver)
        {
            if (resolver != null)
            {
                Object o = resolver.GetReferenceValue(exposedName, out bool valid);
                if (valid) return o as T;
            }
            return defaultValue as T;
        }
    }
}
