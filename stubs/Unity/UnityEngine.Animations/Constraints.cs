// Stand-in for the Unity engine (UnityEngine.Animations: ConstraintSource, LookAtConstraint): not the engine; a
// look-at constraint holds its sources and, when active, turns its object each frame to face their weighted average.
using System.Collections.Generic;

namespace UnityEngine.Animations
{
    public struct ConstraintSource
    {
        public Transform sourceTransform { get; set; }
        public float weight { get; set; }
    }

    public sealed class LookAtConstraint : Behaviour
    {
        static readonly List<LookAtConstraint> s_All = new List<LookAtConstraint>();
        static bool s_Hooked;
        readonly List<ConstraintSource> m_Sources = new List<ConstraintSource>();

        public float weight { get; set; } = 1f;
        public bool constraintActive { get; set; } = true;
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
        /// <summary>
        /// An index out of range is ignored here. Unity's LookAtConstraint throws instead:
        /// InvalidOperationException when there are no sources, and ArgumentOutOfRangeException for
        /// a bad index otherwise.
        /// </summary>
        public void RemoveSource(int index) { if (index >= 0 && index < m_Sources.Count) m_Sources.RemoveAt(index); }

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
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir, Vector3.up), Mathf.Clamp01(weight));
        }
    }
}
