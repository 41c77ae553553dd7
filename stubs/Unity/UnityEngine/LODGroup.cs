// Stand-in for the Unity engine (UnityEngine.LOD, UnityEngine.LODGroup): not the engine; a LOD group keeps its LODs and
// settings; nothing chooses a level for drawing.
using System;

namespace UnityEngine
{

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] m_LODs = Array.Empty<LOD>();
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;
        public int lodCount => m_LODs.Length;
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) { m_LODs = lods == null ? Array.Empty<LOD>() : (LOD[])lods.Clone(); }
        public void RecalculateBounds()
        {
            Bounds? b = null;
            foreach (LOD lod in m_LODs)
                if (lod.renderers != null)
                    foreach (Renderer r in lod.renderers)
                        if (r != null) { if (b == null) b = r.bounds; else { Bounds t = b.Value; t.Encapsulate(r.bounds); b = t; } }
            if (b.HasValue) { localReferencePoint = transform.InverseTransformPoint(b.Value.center); Vector3 s = b.Value.size; size = Mathf.Max(s.x, Mathf.Max(s.y, s.z)); }
        }
    }
}
