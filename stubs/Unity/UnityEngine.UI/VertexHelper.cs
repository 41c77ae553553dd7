// Stand-in for Unity's UI package (UnityEngine.UI.VertexHelper): not the engine; the vertex and index lists a
// Graphic fills when its mesh is built.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only collects vertices and index triples into lists; AddUIVertexTriangleStream and
    /// GetUIVertexStream are internal here, whereas Unity's VertexHelper makes them public.
    /// </summary>
    public class VertexHelper
    {
        readonly List<UIVertex> m_Vertices = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }

        public void Clear()
        {
            m_Vertices.Clear();
            m_Indices.Clear();
        }

        public int currentVertCount => m_Vertices.Count;

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            m_Vertices.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f) });
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            m_Indices.Add(idx0);
            m_Indices.Add(idx1);
            m_Indices.Add(idx2);
        }

        internal void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            if (verts == null) return;
            int start = m_Vertices.Count;
            m_Vertices.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }

        internal void GetUIVertexStream(List<UIVertex> stream)
        {
            if (stream == null) return;
            stream.Clear();
            for (int i = 0; i < m_Indices.Count; i++) stream.Add(m_Vertices[m_Indices[i]]);
        }
    }
}
