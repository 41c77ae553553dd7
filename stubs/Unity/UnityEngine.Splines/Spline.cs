// Stand-in for Unity's Splines package (UnityEngine.Splines: Spline, BezierKnot, SplineUtility, SplineAnimate): not the
// package; a spline is a chain of cubic Bézier curves through its knots, evaluated, measured and walked for real.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;

namespace UnityEngine.Splines
{
    [Serializable]
    public struct BezierKnot
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;
        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut) : this(position, tangentIn, tangentOut, quaternion.identity) { }
        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation) { Position = position; TangentIn = tangentIn; TangentOut = tangentOut; Rotation = rotation; }
    }

    [Serializable]
    public class Spline : IReadOnlyList<BezierKnot>
    {
        [SerializeField] List<BezierKnot> m_Knots = new List<BezierKnot>();
        [SerializeField] bool m_Closed;

        public Spline() { }
        public Spline(IEnumerable<BezierKnot> knots, bool closed = false) { m_Knots.AddRange(knots); m_Closed = closed; }

        public bool Closed { get => m_Closed; set => m_Closed = value; }
        public int Count => m_Knots.Count;
        public BezierKnot this[int index] { get => m_Knots[index]; set => m_Knots[index] = value; }
        public void Add(BezierKnot knot) => m_Knots.Add(knot);
        public void Insert(int index, BezierKnot knot) => m_Knots.Insert(index, knot);
        public void RemoveAt(int index) => m_Knots.RemoveAt(index);
        public void Clear() => m_Knots.Clear();
        public IEnumerator<BezierKnot> GetEnumerator() => m_Knots.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal int CurveCount => m_Knots.Count < 2 ? 0 : (m_Closed ? m_Knots.Count : m_Knots.Count - 1);

        internal void GetCurve(int i, out float3 p0, out float3 p1, out float3 p2, out float3 p3)
        {
            BezierKnot a = m_Knots[i], b = m_Knots[(i + 1) % m_Knots.Count];
            p0 = a.Position; p3 = b.Position;
            p1 = a.Position + math.rotate(a.Rotation, a.TangentOut);
            p2 = b.Position + math.rotate(b.Rotation, b.TangentIn);
        }

        internal static float3 Bezier(float3 p0, float3 p1, float3 p2, float3 p3, float t)
        {
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }

        internal static float3 BezierTangent(float3 p0, float3 p1, float3 p2, float3 p3, float t)
        {
            float u = 1f - t;
            return 3f * u * u * (p1 - p0) + 6f * u * t * (p2 - p1) + 3f * t * t * (p3 - p2);
        }

        /// <summary>
        /// Each curve's length is the sum of 32 straight chords, so it comes out no longer than the
        /// true arc.
        /// </summary>
        const int k_Samples = 32;

        internal float CurveLength(int i)
        {
            GetCurve(i, out float3 p0, out float3 p1, out float3 p2, out float3 p3);
            float len = 0f; float3 prev = p0;
            for (int s = 1; s <= k_Samples; s++) { float3 p = Bezier(p0, p1, p2, p3, s / (float)k_Samples); len += math.distance(prev, p); prev = p; }
            return len;
        }

        public float GetLength() { float l = 0f; for (int i = 0; i < CurveCount; i++) l += CurveLength(i); return l; }

        /// <summary>Maps a normalized spline time to a curve index and a curve time, by length.</summary>
        internal void Locate(float t, out int curve, out float curveT)
        {
            int n = CurveCount;
            if (n == 0) { curve = -1; curveT = 0f; return; }
            t = m_Closed ? t - math.floor(t) : math.clamp(t, 0f, 1f);
            float total = GetLength(), target = t * total, acc = 0f;
            for (int i = 0; i < n; i++)
            {
                float l = CurveLength(i);
                // Inside the chosen curve, curveT is just the fraction of that curve's length,
                // taken as the Bézier parameter. The package instead re-solves it against the arc,
                // so here points are not evenly spaced along uneven curves.
                if (acc + l >= target || i == n - 1) { curve = i; curveT = l <= 0f ? 0f : math.clamp((target - acc) / l, 0f, 1f); return; }
                acc += l;
            }
            curve = n - 1; curveT = 1f;
        }

        public float3 EvaluatePosition(float t)
        {
            if (m_Knots.Count == 0) return float3.zero;
            if (m_Knots.Count == 1) return m_Knots[0].Position;
            Locate(t, out int c, out float ct);
            GetCurve(c, out float3 p0, out float3 p1, out float3 p2, out float3 p3);
            return Bezier(p0, p1, p2, p3, ct);
        }

        public float3 EvaluateTangent(float t)
        {
            if (m_Knots.Count < 2) return float3.zero;
            Locate(t, out int c, out float ct);
            GetCurve(c, out float3 p0, out float3 p1, out float3 p2, out float3 p3);
            return BezierTangent(p0, p1, p2, p3, ct);
        }

        public float3 CalculateUpVector(float t)
        {
            if (m_Knots.Count == 0) return new float3(0f, 1f, 0f);
            if (m_Knots.Count == 1) return math.rotate(m_Knots[0].Rotation, new float3(0f, 1f, 0f));
            Locate(t, out int c, out float ct);
            BezierKnot a = m_Knots[c], b = m_Knots[(c + 1) % m_Knots.Count];
            float3 upA = math.rotate(a.Rotation, new float3(0f, 1f, 0f)), upB = math.rotate(b.Rotation, new float3(0f, 1f, 0f));
            float3 up = math.normalizesafe(math.lerp(upA, upB, ct), new float3(0f, 1f, 0f));
            float3 tan = math.normalizesafe(EvaluateTangent(t), new float3(0f, 0f, 1f));
            float3 right = math.cross(up, tan);
            return math.lengthsq(right) < 1e-8f ? up : math.normalize(math.cross(tan, right));
        }
    }

    public static class SplineUtility
    {
        public static float3 EvaluatePosition(Spline spline, float t) => spline.EvaluatePosition(t);
        public static float3 EvaluateTangent(Spline spline, float t) => spline.EvaluateTangent(t);

        /// <summary>Walks `relativeDistance` along the spline from normalized time `fromT`; returns the point reached.</summary>
        public static float3 GetPointAtLinearDistance(Spline spline, float fromT, float relativeDistance, out float resultPointT)
        {
            float length = spline.GetLength();
            if (length <= 0f) { resultPointT = fromT; return spline.EvaluatePosition(fromT); }
            resultPointT = fromT + relativeDistance / length;
            if (!spline.Closed) resultPointT = math.clamp(resultPointT, 0f, 1f);
            return spline.EvaluatePosition(resultPointT);
        }
    }

    public class SplineContainer : MonoBehaviour
    {
        [SerializeField] Spline m_Spline = new Spline();
        public Spline Spline { get => m_Spline; set => m_Spline = value; }
    }

    public class SplineAnimate : MonoBehaviour
    {
        public SplineContainer Container { get; set; }
        public float Duration { get; set; } = 1f;
        public float NormalizedTime { get; set; }
        public float ElapsedTime { get => NormalizedTime * Duration; set => NormalizedTime = Duration <= 0f ? 0f : value / Duration; }
        public bool IsPlaying { get; private set; }
        public event Action Completed;
        public void Play() => IsPlaying = true;
        public void Pause() => IsPlaying = false;
        public void Restart(bool autoplay) { NormalizedTime = 0f; IsPlaying = autoplay; }

        void Update()
        {
            if (!IsPlaying || Duration <= 0f) return;
            NormalizedTime += Time.deltaTime / Duration;
            if (NormalizedTime >= 1f) { NormalizedTime = 1f; IsPlaying = false; Completed?.Invoke(); }
            // The spline point is written as a world position without the container's transform.
            // The stub also plays once, with no easing, alignment or looping, unlike the package.
            if (Container != null && Container.Spline != null) transform.position = (Vector3)Container.Spline.EvaluatePosition(NormalizedTime);
        }
    }
}
