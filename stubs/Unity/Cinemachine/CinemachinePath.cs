// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachinePathBase, CinemachineSmoothPath,
// CinemachineDollyCart, CinemachineTrack): not the package; a smooth path is evaluated as a polyline through its
// waypoints (no spline smoothing) and a dolly cart moves along it by its speed.
using System;
using UnityEngine;
using UnityEngine.Timeline;

namespace Cinemachine
{
    public abstract class CinemachinePathBase : MonoBehaviour
    {
        public enum PositionUnits { PathUnits = 0, Distance = 1, Normalized = 2 }

        public int m_Resolution = 20;

        public abstract float MinPos { get; }
        public abstract float MaxPos { get; }
        public abstract bool Looped { get; }
        public abstract Vector3 EvaluateLocalPosition(float pos);
        public abstract Vector3 EvaluateLocalTangent(float pos);
        public abstract Quaternion EvaluateLocalOrientation(float pos);

        public float PathLength
        {
            get
            {
                float length = 0f;
                int steps = Mathf.Max(1, Mathf.RoundToInt((MaxPos - MinPos) * Mathf.Max(1, m_Resolution)));
                Vector3 prev = EvaluateLocalPosition(MinPos);
                for (int i = 1; i <= steps; i++)
                {
                    Vector3 p = EvaluateLocalPosition(Mathf.Lerp(MinPos, MaxPos, (float)i / steps));
                    length += Vector3.Distance(prev, p);
                    prev = p;
                }
                return length;
            }
        }

        public float StandardizeUnit(float pos, PositionUnits units)
        {
            switch (units)
            {
                case PositionUnits.Normalized: return Mathf.Lerp(MinPos, MaxPos, Mathf.Clamp01(pos));
                case PositionUnits.Distance:
                    float len = PathLength;
                    return len > 0f ? Mathf.Lerp(MinPos, MaxPos, Mathf.Clamp01(pos / len)) : MinPos;
                default: return Looped ? pos : Mathf.Clamp(pos, MinPos, MaxPos);
            }
        }

        public Vector3 EvaluatePositionAtUnit(float pos, PositionUnits units) => transform.TransformPoint(EvaluateLocalPosition(StandardizeUnit(pos, units)));
        public Quaternion EvaluateOrientationAtUnit(float pos, PositionUnits units) => transform.rotation * EvaluateLocalOrientation(StandardizeUnit(pos, units));
        public Vector3 EvaluatePosition(float pos) => transform.TransformPoint(EvaluateLocalPosition(pos));
        public Quaternion EvaluateOrientation(float pos) => transform.rotation * EvaluateLocalOrientation(pos);
    }

    public class CinemachineSmoothPath : CinemachinePathBase
    {
        [Serializable]
        public struct Waypoint
        {
            public Vector3 position;
            public float roll;
        }

        public bool m_Looped;
        public Waypoint[] m_Waypoints = Array.Empty<Waypoint>();

        public override float MinPos => 0f;
        public override float MaxPos => m_Waypoints.Length == 0 ? 0f : (m_Looped ? m_Waypoints.Length : m_Waypoints.Length - 1);
        public override bool Looped => m_Looped;

        Vector3 At(int i) => m_Waypoints[((i % m_Waypoints.Length) + m_Waypoints.Length) % m_Waypoints.Length].position;

        public override Vector3 EvaluateLocalPosition(float pos)
        {
            if (m_Waypoints.Length == 0) return Vector3.zero;
            pos = m_Looped ? Mathf.Repeat(pos, MaxPos > 0f ? MaxPos : 1f) : Mathf.Clamp(pos, MinPos, MaxPos);
            int i = Mathf.FloorToInt(pos);
            return Vector3.Lerp(At(i), At(i + 1 < m_Waypoints.Length || m_Looped ? i + 1 : i), pos - i);
        }

        public override Vector3 EvaluateLocalTangent(float pos)
        {
            Vector3 d = EvaluateLocalPosition(pos + 0.01f) - EvaluateLocalPosition(pos - 0.01f);
            return d.sqrMagnitude > 0f ? d.normalized : Vector3.forward;
        }

        public override Quaternion EvaluateLocalOrientation(float pos) => Quaternion.LookRotation(EvaluateLocalTangent(pos), Vector3.up);
    }

    public class CinemachineDollyCart : MonoBehaviour
    {
        public enum UpdateMethod { Update = 0, FixedUpdate = 1, LateUpdate = 2 }

        public CinemachinePathBase m_Path;
        public UpdateMethod m_UpdateMethod = UpdateMethod.Update;
        public CinemachinePathBase.PositionUnits m_PositionUnits = CinemachinePathBase.PositionUnits.Distance;
        public float m_Speed;
        public float m_Position;

        void FixedUpdate() { if (m_UpdateMethod == UpdateMethod.FixedUpdate) Move(Time.fixedDeltaTime); }
        void Update() { if (m_UpdateMethod == UpdateMethod.Update) Move(Time.deltaTime); }
        void LateUpdate() { if (m_UpdateMethod == UpdateMethod.LateUpdate) Move(Time.deltaTime); }

        void Move(float dt)
        {
            if (m_Path == null) return;
            m_Position += m_Speed * dt;
            transform.position = m_Path.EvaluatePositionAtUnit(m_Position, m_PositionUnits);
            transform.rotation = m_Path.EvaluateOrientationAtUnit(m_Position, m_PositionUnits);
        }
    }

    [TrackBindingType(typeof(CinemachineBrain), TrackBindingFlags.None)]
    [TrackColor(0.53f, 0f, 0.08f)]
    public class CinemachineTrack : TrackAsset
    {
    }
}
