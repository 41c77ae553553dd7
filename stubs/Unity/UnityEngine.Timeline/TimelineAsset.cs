// Stand-in for Unity's Timeline package (UnityEngine.Timeline: TimelineAsset, TrackAsset, TimelineClip, ClipCaps,
// ITimelineClipAsset and the track attributes): not the package; a timeline holds its tracks and their clips, and its
// duration is the end of the last clip. Playing it through a director calls its clips' behaviours (OnBehaviourPlay
// on entering a clip, OnBehaviourPause on leaving it, PrepareFrame/ProcessFrame in between); nothing is animated.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, AutoScale = 32, All = -1 }

    public interface ITimelineClipAsset { ClipCaps clipCaps { get; } }

    [Flags]
    public enum TrackBindingFlags { None = 0, AllowCreateComponent = 1, All = 1 }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public readonly Type inspectedType;
        public readonly bool allowAutoCreate;
        public TrackClipTypeAttribute(Type clipClass) : this(clipClass, true) { }
        public TrackClipTypeAttribute(Type clipClass, bool allowAutoCreate) { inspectedType = clipClass; this.allowAutoCreate = allowAutoCreate; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackBindingTypeAttribute : Attribute
    {
        public readonly Type type;
        public readonly TrackBindingFlags flags;
        public TrackBindingTypeAttribute(Type type, TrackBindingFlags flags = TrackBindingFlags.All) { this.type = type; this.flags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackColorAttribute : Attribute
    {
        public Color color { get; }
        public TrackColorAttribute(float r, float g, float b) { color = new Color(r, g, b); }
    }

    [Serializable]
    public class TimelineClip
    {
        public Object asset { get; set; }
        public Object underlyingAsset { get => asset; set => asset = value; }
        public TrackAsset parentTrack { get; internal set; }
        public string displayName { get; set; } = "";
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
        public double clipIn { get; set; }
        public double timeScale { get; set; } = 1;
        public double easeInDuration { get; set; }
        public double easeOutDuration { get; set; }
    }

    public abstract class TrackAsset : PlayableAsset
    {
        internal readonly List<TimelineClip> m_Clips = new List<TimelineClip>();
        internal readonly List<TrackAsset> m_Children = new List<TrackAsset>();

        public bool muted { get; set; }
        public bool mutedInHierarchy => muted;
        public bool isEmpty => m_Clips.Count == 0;
        public bool hasClips => m_Clips.Count > 0;
        public TimelineAsset timelineAsset { get; internal set; }
        public PlayableAsset parent { get; internal set; }
        public double start => m_Clips.Count == 0 ? 0 : m_Clips.ConvertAll(c => c.start).Min();
        public double end
        {
            get { double e = 0; foreach (var c in m_Clips) e = Math.Max(e, c.end); return e; }
        }
        public override double duration => end - start;

        public IEnumerable<TimelineClip> GetClips() => m_Clips.ToArray();
        public IEnumerable<TrackAsset> GetChildTracks() => m_Children.ToArray();

        /// <summary>Adds a clip for a new asset of type T (as the Timeline window would).</summary>
        public TimelineClip CreateClip<T>() where T : ScriptableObject, IPlayableAsset, new()
        {
            var asset = new T();
            double d = asset.duration;
            var clip = new TimelineClip { asset = asset, parentTrack = this, displayName = typeof(T).Name, start = end, duration = double.IsInfinity(d) || d <= 0 ? 5.0 : d };
            m_Clips.Add(clip);
            return clip;
        }
        public TimelineClip CreateDefaultClip()
        {
            var clip = new TimelineClip { parentTrack = this, start = end, duration = 5.0 };
            m_Clips.Add(clip);
            return clip;
        }
        public bool DeleteClip(TimelineClip clip) => m_Clips.Remove(clip);

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go) => Playable.Create(graph);
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) => Playable.Create(graph, inputCount);
    }

    internal static class DoubleListExtensions
    {
        public static double Min(this List<double> values) { double m = double.MaxValue; foreach (var v in values) m = Math.Min(m, v); return m; }
    }

    public class TimelineAsset : PlayableAsset, ITimelineClipAsset
    {
        public enum DurationMode { BasedOnClips = 0, FixedLength = 1 }

        readonly List<TrackAsset> m_Tracks = new List<TrackAsset>();

        public DurationMode durationMode { get; set; }
        public double fixedDuration { get; set; }
        public ClipCaps clipCaps => ClipCaps.None;
        public int rootTrackCount => m_Tracks.Count;
        public int outputTrackCount => OutputTracks().Count;
        public override double duration
        {
            get
            {
                if (durationMode == DurationMode.FixedLength) return fixedDuration;
                double e = 0;
                foreach (var t in OutputTracks()) e = Math.Max(e, t.end);
                return e;
            }
        }

        List<TrackAsset> OutputTracks()
        {
            var list = new List<TrackAsset>();
            void Add(TrackAsset t) { list.Add(t); foreach (var c in t.m_Children) Add(c); }
            foreach (var t in m_Tracks) Add(t);
            return list;
        }

        /// <summary>The tracks, depth first; the sequence is a TrackAsset[] (callers cast it).</summary>
        public IEnumerable<TrackAsset> GetOutputTracks() => OutputTracks().ToArray();
        public IEnumerable<TrackAsset> GetRootTracks() => m_Tracks.ToArray();
        public TrackAsset GetRootTrack(int index) => index >= 0 && index < m_Tracks.Count ? m_Tracks[index] : null;
        public TrackAsset GetOutputTrack(int index) { var l = OutputTracks(); return index >= 0 && index < l.Count ? l[index] : null; }

        public T CreateTrack<T>(TrackAsset parent, string name) where T : TrackAsset, new()
        {
            var track = new T { name = name ?? typeof(T).Name };
            track.timelineAsset = this;
            track.parent = (PlayableAsset)parent ?? this;
            if (parent != null) parent.m_Children.Add(track); else m_Tracks.Add(track);
            return track;
        }
        public T CreateTrack<T>(string name) where T : TrackAsset, new() => CreateTrack<T>(null, name);
        public T CreateTrack<T>() where T : TrackAsset, new() => CreateTrack<T>(null, null);
        public bool DeleteTrack(TrackAsset track) => m_Tracks.Remove(track);

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            var root = Playable.Create(graph);
            foreach (var track in OutputTracks())
            {
                if (track.muted) continue;
                var mixer = track.CreateTrackMixer(graph, go, 0);
                foreach (var clip in track.m_Clips)
                {
                    if (!(clip.asset is IPlayableAsset pa)) continue;
                    Playable clipPlayable = pa.CreatePlayable(graph, go);
                    PlayableGraph.SetClipSpan(clipPlayable, clip.start, clip.end);
                    if (clipPlayable.m_Handle.m_Node != null) clipPlayable.m_Handle.m_Node.Track = track;
                    mixer.AddInput(clipPlayable, 0, 1f);
                }
                root.AddInput(mixer, 0, 1f);
            }
            return root;
        }
    }
}
