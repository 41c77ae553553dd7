// Stand-in for Unity's UI package (UnityEngine.UI.GraphicRaycaster): not the engine; hits the raycast-target
// Graphics of its canvas whose rect holds the pointer position, the last drawn (deepest in hierarchy order) first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        protected GraphicRaycaster() { }

        Canvas canvas => GetComponent<Canvas>();

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.sortingOrder : base.renderOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null))
                    return null;
                // For a world-space canvas without a camera this gives null, where Unity falls
                // back to Camera.main.
                return c.worldCamera;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            // Unity takes the canvas's graphics from its registry and orders hits by render depth.
            // It also honours blocking objects and ignoreReversedGraphics, none of which this stub
            // does.
            var graphics = GetComponentsInChildren<Graphic>(false);
            var hits = new List<Graphic>();
            foreach (var g in graphics)
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.canvas != c) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                if (g.Raycast(eventData.position, cam)) hits.Add(g);
            }
            // GetComponentsInChildren lists in hierarchy order; the later a graphic, the higher it is drawn.
            int depth = hits.Count;
            for (int i = hits.Count - 1; i >= 0; i--)
            {
                var g = hits[i];
                float distance = 0;
                if (cam != null)
                {
                    Vector3 forward = cam.transform.forward;
                    distance = Vector3.Dot(forward, g.transform.position - cam.transform.position) / Vector3.Dot(forward, g.transform.forward == Vector3.zero ? forward : g.transform.forward);
                    if (distance < 0) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    module = this,
                    distance = distance,
                    screenPosition = eventData.position,
                    displayIndex = eventData.displayIndex,
                    index = resultAppendList.Count,
                    depth = depth--,
                    sortingOrder = c.sortingOrder,
                    worldPosition = g.transform.position,
                    worldNormal = -g.transform.forward,
                });
            }
        }
    }
}
