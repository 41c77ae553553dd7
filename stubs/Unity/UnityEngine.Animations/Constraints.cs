// Stand-in for the Unity engine (UnityEngine.Animations: ConstraintSource, IConstraint, LookAtConstraint, Axis):
// not the engine; a constraint holds its sources and settings and, when active, turns its object to face the
// weighted average of its sources each frame.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    [System.Flags]
    public enum Axis { None = 0, X = 1, Y = 2, Z = 4 }

    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public interface IConstraint
    {
        float weight { get; set; }
        bool constraintActive { get; set; }
        bool locked { get; set; }
        int sourceCount { get; }
        int AddSource(ConstraintSource source);
        void RemoveSource(int index);
        ConstraintSource GetSource(int index);
        void SetSource(int index, ConstraintSource source);
        void GetSources(List<ConstraintSource> sources);
        void SetSources(List<ConstraintSource> sources);
    }

    public sealed class LookAtConstraint : Behaviour, IConstraint
    {
        static readonly List<LookAtConstraint> s_All = new List<LookAtConstraint>();
        static bool s_Hooked;
        readonly List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public float weight { get; set; } = 1f;
        public float roll { get; set; }
        public bool constraintActive { get; set; }
        public bool locked { get; set; }
        public Vector3 rotationAtRest { get; set; }
        public Vector3 rotationOffset { get; set; }
        public Transform worldUpObject { get; set; }
        public bool useUpObject { get; set; }
        public int sourceCount => m_Sources.Count;

        public LookAtConstraint()
        {
            s_All.Add(this);
            if (s_Hooked) return;
            s_Hooked = true;
            UnityEngine.StandIn.Engine.SetBuiltIn(typeof(PlayerLoop.PreLateUpdate.DirectorUpdateAnimationEnd), () =>
            {
                foreach (var c in s_All.ToArray())
                {
                    if (c == null) { s_All.Remove(c); continue; }
                    if (c.isActiveAndEnabled && c.constraintActive) c.Apply();
                }
            });
        }

        public int AddSource(ConstraintSource source) { m_Sources.Add(source); return m_Sources.Count - 1; }
        public void RemoveSource(int index) { if (index >= 0 && index < m_Sources.Count) m_Sources.RemoveAt(index); }
        public ConstraintSource GetSource(int index) => m_Sources[index];
        public void SetSource(int index, ConstraintSource source) => m_Sources[index] = source;
        public void GetSources(List<ConstraintSource> sources) { sources.Clear(); sources.AddRange(m_Sources); }
        public void SetSources(List<ConstraintSource> sources) { m_Sources.Clear(); if (sources != null) m_Sources.AddRange(sources); }

        void Apply()
        {
            Vector3 target = Vector3.zero;
            float total = 0f;
            foreach (var s in m_Sources)
            {
                if (s.sourceTransform == null || s.weight <= 0f) continue;
                target += s.sourceTransform.position * s.weight;
                total += s.weight;
            }
            if (total <= 0f || weight <= 0f) return;
            Vector3 dir = target / total - transform.position;
            if (dir.sqrMagnitude < 1e-10f) return;
            Vector3 up = useUpObject && worldUpObject != null ? worldUpObject.up : Vector3.up;
            Quaternion look = Quaternion.LookRotation(dir, up) * Quaternion.Euler(rotationOffset) * Quaternion.AngleAxis(roll, Vector3.forward);
            transform.rotation = Quaternion.Slerp(transform.rotation, look, Mathf.Clamp01(weight));
        }
    }
}
