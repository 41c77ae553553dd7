// Stand-in for the Unity engine (UnityEngine.RectTransform): not the engine; a Transform with the UI layout fields,
// held as set; its rect is computed from the anchors and the parent's rect.
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        Vector2 m_SizeDelta = new Vector2(100f, 100f);
        Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public RectTransform() { }

        // The anchored position is kept when the anchors or the pivot change, as the engine does.
        public Vector2 anchorMin { get => m_AnchorMin; set { Vector2 ap = anchoredPosition; m_AnchorMin = value; anchoredPosition = ap; Dimensions(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { Vector2 ap = anchoredPosition; m_AnchorMax = value; anchoredPosition = ap; Dimensions(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Dimensions(); } }
        public Vector2 pivot { get => m_Pivot; set { Vector2 ap = anchoredPosition; m_Pivot = value; anchoredPosition = ap; Dimensions(); } }
        public Vector2 anchoredPosition
        {
            get { Vector2 o = AnchorOffset(); return new Vector2(m_LocalPosition.x - o.x, m_LocalPosition.y - o.y); }
            set { Vector2 o = AnchorOffset(); localPosition = new Vector3(value.x + o.x, value.y + o.y, m_LocalPosition.z); }
        }
        public Vector3 anchoredPosition3D
        {
            get { Vector2 ap = anchoredPosition; return new Vector3(ap.x, ap.y, m_LocalPosition.z); }
            set { Vector2 o = AnchorOffset(); localPosition = new Vector3(value.x + o.x, value.y + o.y, value.z); }
        }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        Vector2 AnchorOffset()
        {
            Rect pr = ParentRect;
            Vector2 anchorRef = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
            return new Vector2(pr.x + anchorRef.x * pr.width, pr.y + anchorRef.y * pr.height);
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = m_SizeDelta + Vector2.Scale(m_AnchorMax - m_AnchorMin, pr.size);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// Unlike the sizeDelta setter, the offsetMin and offsetMax setters write m_SizeDelta
        /// without calling Dimensions, so no dimensions-changed notice goes out. In Unity, any
        /// change to the rect's size raises that notice.
        /// </summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                m_SizeDelta -= offset;
                anchoredPosition = anchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                m_SizeDelta += offset;
                anchoredPosition = anchoredPosition + Vector2.Scale(offset, m_Pivot);
            }
        }

        void Dimensions() => Engine_Dimensions(this);
        static void Engine_Dimensions(RectTransform rt) => StandIn.Lifecycle.RectDimensionsChanged(rt);

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = new Vector3(r.x, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.y, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4) { Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements."); return; }
            GetLocalCorners(fourCornersArray);
            Matrix4x4 m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) fourCornersArray[i] = m.MultiplyPoint(fourCornersArray[i]);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = m_SizeDelta;
            sd[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            sizeDelta = sd;
        }
    }
}
