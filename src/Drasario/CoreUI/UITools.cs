/*
 * Static helpers for RectTransform geometry: summing local positions up the RectTransform parent
 * chain, deriving a viewport rect from a panel's aspect ratio, measuring a rect's local size, and
 * computing a child's bounds relative to a root with or without its children. The only shared
 * state is a corner buffer reused by CalculateRelativeRectTransformBounds.
 */
using UnityEngine;

namespace Drasario.CoreUI
{
    public static class UITools
    {
        /// <summary>
        /// Adds each ancestor's local position while the parent is a RectTransform and stops at the
        /// first plain Transform; rotation and scale are ignored. Example: a child at (10,0,0)
        /// under a parent at (5,5,0) whose own parent is a plain Transform gives (15,5,0).
        /// </summary>
        public static Vector3 GetGlobalPosition(RectTransform rect)
        {
            Vector3 pos = rect.localPosition;
            if (rect.parent != null)
            {
                if (rect.parent is RectTransform)
                {
                    var parentRectTransform = rect.parent as RectTransform;
                    if (parentRectTransform != null)
                    {
                        pos = pos + GetGlobalPosition(parentRectTransform);
                    }
                }
            }
            return pos;
        }

        public static Rect GetViewportFromUI(RectTransform panel)
        {
            // Example: a 1920 by 1080 screen gives 1080 / 1920 = 0.5625.
            float screenRatio = (float)Screen.height / (float)Screen.width;
            Rect resultRect = new Rect(0, 0, 1.0f, 1.0f);
            if (panel == null)
            {
                // A null panel yields the full viewport (0, 0, 1, 1).
                return resultRect;
            }
            Vector3[] corners = new Vector3[4];
            panel.GetLocalCorners(corners);
            // Height over width from the bottom-left (0) and top-right (2) corners; a panel of
            // zero width gives an infinite or NaN ratio.
            float panelRatio = (corners[2].y - corners[0].y) / (corners[2].x - corners[0].x);
            // Example: a square panel (ratio 1) on a 1920 by 1080 screen gives a height of 1 /
            // 0.5625, about 1.78, at full width.
            float viewportHeight = resultRect.width * panelRatio / screenRatio; //Keep the ratio to have a square
            resultRect.height = viewportHeight;
            return resultRect;
        }

        public static Vector2 GetRecTransformSize(RectTransform rect)
        {
            Vector3[] corners = new Vector3[4];
            rect.GetLocalCorners(corners);
            // Top-right minus bottom-left corner gives width and height in the rect's own units,
            // before any scale.
            Vector2 size = new Vector2(-corners[0].x + corners[2].x, -corners[0].y + corners[2].y);

            return size;
        }

        /// <summary>
        /// Reused between calls so each call avoids allocating a new four-corner array.
        /// </summary>
        private static Vector3[] s_Corners = new Vector3[4];

        //will encompass childrens
        //Add encapsulateChildren default parameter to false if you absolutely need to get the equivalent of RectTransformUtility.CalculateRelativeRectTransformBounds(root, child)
        //when you HAVE NO CHILDREN. Can be useful if the rect changes at runtime and children are inconsistent
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child, bool encapsulateChildren = true)
        {
            // When children are included, Unity's RectTransformUtility computes the bounds.
            if (encapsulateChildren)
                return RectTransformUtility.CalculateRelativeRectTransformBounds(root, child);

            RectTransform rect = child.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Min starts at the largest and max at the smallest values, so the first corner
                // sets both.
                Vector3 vMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 vMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                Matrix4x4 toLocal = root.worldToLocalMatrix;
                rect.GetWorldCorners(s_Corners);
                for (int i = 0; i < 4; i++)
                {
                    // Each world corner is moved into the root's local space before the extremes
                    // are taken.
                    Vector3 v = toLocal.MultiplyPoint3x4(s_Corners[i]);
                    vMin = Vector3.Min(v, vMin);
                    vMax = Vector3.Max(v, vMax);
                }

                Bounds bounds = new Bounds(vMin, Vector3.zero);
                bounds.SetMinMax(vMin, vMax);
                return bounds;
            }

            // A child without a RectTransform gives empty bounds at the origin.
            return new Bounds(Vector3.zero, Vector3.zero);
        }
    }
}
