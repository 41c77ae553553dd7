// Stand-in for Unity's Cinemachine package (Cinemachine.CinemachinePathBase, CinemachineSmoothPath,
// CinemachineDollyCart, CinemachineTrack): not the package; a smooth path is taken as the polyline through its
// waypoints (no spline smoothing), and a dolly cart sits on its path at its position, moved by its speed.
using System;
using UnityEngine;
using UnityEngine.Timeline;

namespace Cinemachine
{
    public abstract class CinemachinePathBase : MonoBehaviour
    {
        public enum PositionUnits { PathUnits = 0, Distance = 1, Normalized = 2 }

        internal abstract float MaxPos { get; }
        internal abstract Vector3 EvaluateLocalPosition(float pos);

        public float PathLength
        {
            get
            {
                float length = 0f;
                int steps = Mathf.Max(1, Mathf.CeilToInt(MaxPos));
                Vector3 prev = EvaluateLocalPosition(0f);
                for (int i = 1; i <= steps; i++)
                {
                    Vector3 p = EvaluateLocalPosition(MaxPos * i / steps);
                    length += Vector3.Distance(prev, p);
                    prev = p;
                }
                return length;
            }
        }

        /// <summary>The path position (in waypoint units) of a position in the given units.</summary>
        internal float ToPathUnits(float pos, PositionUnits units)
        {
            switch (units)
            {
                case PositionUnits.Normalized: return MaxPos * Mathf.Clamp01(pos);
                case PositionUnits.Distance:
                    // Along the polyline: walks the segments until the distance is used up.
                    float left = Mathf.Max(0f, pos);
                    for (int i = 0; i < Mathf.CeilToInt(MaxPos); i++)
                    {
                        float seg = Vector3.Distance(EvaluateLocalPosition(i), EvaluateLocalPosition(Mathf.Min(i + 1, MaxPos)));
                        if (left <= seg) return i + (seg > 0f ? left / seg : 0f);
                        left -= seg;
                    }
                    return MaxPos;
                default: return Mathf.Clamp(pos, 0f, MaxPos);
            }
        }
    }

    public class CinemachineSmoothPath : CinemachinePathBase
    {
        [Serializable]
        public struct Waypoint
        {
            public Vector3 position;
            public float roll;
        }

        public Waypoint[] m_Waypoints = new Waypoint[0];

        internal override float MaxPos => Mathf.Max(0, m_Waypoints.Length - 1);

        internal override Vector3 EvaluateLocalPosition(float pos)
        {
            if (m_Waypoints.Length == 0) return Vector3.zero;
            pos = Mathf.Clamp(pos, 0f, MaxPos);
            int i = Mathf.Min(Mathf.FloorToInt(pos), m_Waypoints.Length - 1);
            int j = Mathf.Min(i + 1, m_Waypoints.Length - 1);
            return Vector3.Lerp(m_Waypoints[i].position, m_Waypoints[j].position, pos - i);
        }
    }

    public class CinemachineDollyCart : MonoBehaviour
    {
        public CinemachinePathBase m_Path;
        public CinemachinePathBase.PositionUnits m_PositionUnits = CinemachinePathBase.PositionUnits.Distance;
        public float m_Speed;
        public float m_Position;

        void Update()
        {
            m_Position += m_Speed * Time.deltaTime;
            if (m_Path != null)
                transform.position = m_Path.transform.TransformPoint(m_Path.EvaluateLocalPosition(m_Path.ToPathUnits(m_Position, m_PositionUnits)));
        }
    }

    [TrackColor(0.53f, 0f, 0.08f)]
    public class CinemachineTrack : TrackAsset
    {
    }
}
