// Stand-in for the Unity engine (UnityEngine.RectTransformUtility): not the engine; the screen/rectangle
// geometry of the UI: a screen-space overlay (no camera) maps screen pixels to world x/y one to one.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's class, this stub has no WorldToScreenPoint, PixelAdjustPoint,
    /// PixelAdjustRect, FlipLayoutOnAxis or FlipLayoutAxes, and no one-argument
    /// CalculateRelativeRectTransformBounds.
    /// </summary>
    public static class RectTransformUtility
    {
        /// <summary>
        /// This method is private in the stub, while Unity's RectTransformUtility.ScreenPointToRay
        /// is public.
        /// </summary>
        static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            Vector3 pos = screenPos;
            pos.z -= 100f;
            return new Ray(pos, Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            Ray ray = ScreenPointToRay(cam, screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float dist)) return false;
            worldPoint = ray.GetPoint(dist);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 worldPoint))
            {
                localPoint = rect.InverseTransformPoint(worldPoint);
                return true;
            }
            return false;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local)) return false;
            return rect.rect.Contains(local);
        }

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var vMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var vMax = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            Matrix4x4 toLocal = root.worldToLocalMatrix;
            var corners = new Vector3[4];
            foreach (var rt in rects)
            {
                rt.GetWorldCorners(corners);
                for (int j = 0; j < 4; j++)
                {
                    Vector3 v = toLocal.MultiplyPoint3x4(corners[j]);
                    vMin = Vector3.Min(v, vMin);
                    vMax = Vector3.Max(v, vMax);
                }
            }
            var b = new Bounds(vMin, Vector3.zero);
            b.Encapsulate(vMax);
            return b;
        }

    }
}
