// Stand-in for the Unity engine (UnityEngine.AnimationCurve, Keyframe, WrapMode, Gradient, GradientColorKey,
// GradientAlphaKey): not the engine; curves evaluated with Hermite interpolation of the keys' tangents and
// gradients blended between their keys, for real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Curve keys are kept sorted by time. Evaluate wraps the time into the key range by the pre-
    /// or post-wrap mode, finds the surrounding pair of keys and blends them by cubic Hermite.
    /// Gradient scans its keys and lerps color and alpha separately.
    /// </summary>
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum WeightedMode { None = 0, In = 1, Out = 2, Both = 3 }

    [Serializable]
    public struct Keyframe
    {
        [SerializeField] float m_Time;
        [SerializeField] float m_Value;
        [SerializeField] float m_InTangent;
        [SerializeField] float m_OutTangent;
        [SerializeField] int m_WeightedMode;
        [SerializeField] float m_InWeight;
        [SerializeField] float m_OutWeight;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_WeightedMode = 0; m_InWeight = 1f / 3f; m_OutWeight = 1f / 3f;
        }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent;
            m_WeightedMode = (int)WeightedMode.Both; m_InWeight = inWeight; m_OutWeight = outWeight;
        }
        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
        public float inWeight { get => m_InWeight; set => m_InWeight = value; }
        public float outWeight { get => m_OutWeight; set => m_OutWeight = value; }
        public WeightedMode weightedMode { get => (WeightedMode)m_WeightedMode; set => m_WeightedMode = (int)value; }
        public int tangentMode { get => 0; set { } }
    }

    [Serializable]
    public class AnimationCurve : IEquatable<AnimationCurve>
    {
        [SerializeField] List<Keyframe> m_Keys = new List<Keyframe>();
        [SerializeField] WrapMode m_PreWrapMode = WrapMode.ClampForever;
        [SerializeField] WrapMode m_PostWrapMode = WrapMode.ClampForever;

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { if (keys != null) m_Keys.AddRange(keys); Sort(); }

        void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));

        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>()); Sort(); } }
        public Keyframe this[int index] => m_Keys[index];
        public int length => m_Keys.Count;
        public WrapMode preWrapMode { get => m_PreWrapMode; set => m_PreWrapMode = value; }
        public WrapMode postWrapMode { get => m_PostWrapMode; set => m_PostWrapMode = value; }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key)
        {
            if (m_Keys.Any(k => k.time == key.time)) return -1;
            m_Keys.Add(key);
            Sort();
            return m_Keys.IndexOf(key);
        }
        public void CopyFrom(AnimationCurve other)
        {
            m_Keys = new List<Keyframe>(other.m_Keys);
            m_PreWrapMode = other.m_PreWrapMode; m_PostWrapMode = other.m_PostWrapMode;
        }

        float Wrap(float time)
        {
            float start = m_Keys[0].time, end = m_Keys[m_Keys.Count - 1].time, len = end - start;
            if (len <= 0f) return start;
            if (time < start)
            {
                if (m_PreWrapMode == WrapMode.Loop) return start + Mathf.Repeat(time - start, len);
                if (m_PreWrapMode == WrapMode.PingPong) return start + Mathf.PingPong(time - start, len);
                return start;
            }
            if (time > end)
            {
                if (m_PostWrapMode == WrapMode.Loop) return start + Mathf.Repeat(time - start, len);
                if (m_PostWrapMode == WrapMode.PingPong) return start + Mathf.PingPong(time - start, len);
                return end;
            }
            return time;
        }

        /// <summary>
        /// Key weights are never used, so every segment is evaluated as unweighted Hermite, whereas
        /// Unity's curve bends weighted keys by their inWeight and outWeight.
        /// </summary>
        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            time = Wrap(time);
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0;
            while (i < n - 2 && time > m_Keys[i + 1].time) i++;
            Keyframe a = m_Keys[i], b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public bool Equals(AnimationCurve other) => other != null && (ReferenceEquals(this, other) || (m_Keys.SequenceEqual(other.m_Keys) && m_PreWrapMode == other.m_PreWrapMode && m_PostWrapMode == other.m_PostWrapMode));
        public override int GetHashCode() => m_Keys.Count;
    }

    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        [SerializeField] GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public Gradient() { }

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public Color Evaluate(float time)
        {
            Color c = EvalColor(time);
            c.a = EvalAlpha(time);
            return c;
        }

        Color EvalColor(float t)
        {
            var k = m_ColorKeys;
            if (k.Length == 0) return Color.white;
            if (t <= k[0].time) return k[0].color;
            for (int i = 0; i < k.Length - 1; i++)
            {
                if (t <= k[i + 1].time)
                {
                    // Only Fixed is handled apart; PerceptualBlend falls through to the plain
                    // linear blend here, whereas Unity blends it in a perceptual color space.
                    if (mode == GradientMode.Fixed) return k[i + 1].color;
                    float f = (t - k[i].time) / Math.Max(1e-6f, k[i + 1].time - k[i].time);
                    return Color.LerpUnclamped(k[i].color, k[i + 1].color, f);
                }
            }
            return k[k.Length - 1].color;
        }

        float EvalAlpha(float t)
        {
            var k = m_AlphaKeys;
            if (k.Length == 0) return 1f;
            if (t <= k[0].time) return k[0].alpha;
            for (int i = 0; i < k.Length - 1; i++)
            {
                if (t <= k[i + 1].time)
                {
                    if (mode == GradientMode.Fixed) return k[i + 1].alpha;
                    float f = (t - k[i].time) / Math.Max(1e-6f, k[i + 1].time - k[i].time);
                    return Mathf.LerpUnclamped(k[i].alpha, k[i + 1].alpha, f);
                }
            }
            return k[k.Length - 1].alpha;
        }

        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public bool Equals(Gradient other) => other != null && m_ColorKeys.SequenceEqual(other.m_ColorKeys) && m_AlphaKeys.SequenceEqual(other.m_AlphaKeys) && mode == other.mode;
        public override int GetHashCode() => m_ColorKeys.Length ^ (m_AlphaKeys.Length << 8);
    }

}
