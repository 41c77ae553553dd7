// Stand-in for Unity's Timeline package (UnityEngine.Timeline: TimelineAsset, TrackAsset, TimelineClip, ClipCaps,
// ITimelineClipAsset, TrackClipTypeAttribute, TrackColorAttribute): not the package; a timeline holds its tracks and
// their clips, and its duration is the end of the last clip (or its fixed length). Played through a director, its clips' behaviours get
// OnBehaviourPlay on entering a clip, OnBehaviourPause on leaving it, PrepareFrame/ProcessFrame in between; nothing is
// animated.
using System;
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Timeline
{
    [Flags]
    public enum ClipCaps { None = 0, Looping = 1, Extrapolation = 2, ClipIn = 4, SpeedMultiplier = 8, Blending = 16, AutoScale = 32, All = -1 }

    public interface ITimelineClipAsset { ClipCaps clipCaps { get; } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackClipTypeAttribute : Attribute
    {
        public readonly Type inspectedType;
        public TrackClipTypeAttribute(Type clipClass) { inspectedType = clipClass; }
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
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
    }

    public abstract class TrackAsset : PlayableAsset
    {
        internal readonly List<TimelineClip> m_Clips = new List<TimelineClip>();

        public bool muted { get; set; }
        public TimelineAsset timelineAsset { get; internal set; }
        public double end
        {
            get { double e = 0; foreach (var c in m_Clips) e = Math.Max(e, c.end); return e; }
        }
        public override double duration => end;

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go) => Playable.Create(graph);
        public virtual Playable CreateTrackMixer(PlayableGraph graph, GameObject go, int inputCount) => Playable.Create(graph, inputCount);
    }

    public class TimelineAsset : PlayableAsset, ITimelineClipAsset
    {
        public enum DurationMode { BasedOnClips, FixedLength }

        readonly List<TrackAsset> m_Tracks = new List<TrackAsset>();

        public ClipCaps clipCaps => ClipCaps.None;
        public DurationMode durationMode { get; set; }
        public double fixedDuration { get; set; }
        public override double duration
        {
            get
            {
                if (durationMode == DurationMode.FixedLength) return fixedDuration;
                double e = 0; foreach (var t in m_Tracks) e = Math.Max(e, t.end); return e;
            }
        }

        /// <summary>The tracks; the sequence is a TrackAsset[] (callers cast it).</summary>
        public IEnumerable<TrackAsset> GetOutputTracks() => m_Tracks.ToArray();

        public override Playable CreatePlayable(PlayableGraph graph, GameObject go)
        {
            var root = Playable.Create(graph);
            foreach (var track in m_Tracks)
            {
                if (track.muted) continue;
                var mixer = track.CreateTrackMixer(graph, go, track.m_Clips.Count);
                foreach (var clip in track.m_Clips)
                {
                    if (!(clip.asset is IPlayableAsset pa)) continue;
                    Playable clipPlayable = pa.CreatePlayable(graph, go);
                    PlayableGraph.SetClip(clipPlayable, track, clip.start, clip.end);
                    mixer.AddInput(clipPlayable, 0, 1f);
                }
                root.AddInput(mixer, 0, 1f);
            }
            return root;
        }
    }
}
