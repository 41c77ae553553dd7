/*
 * Extension methods on a UI ScrollRect that append child rects to its content and resize the
 * content to fit them, test whether an item lies inside the viewport, and turn an item's position
 * into the scroll rect's 0–1 normalized scroll position and back. The append helpers each parent
 * the item first and then place it by anchored position. The focus and normalized-position helpers
 * all funnel into one formula in ComputeNormalizedPosition, which measures the item in
 * content-local space; ComputePositionFromNormalized runs that formula backwards.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public static class ScrollRectExtension
    {
        /// <summary>
        /// Parents the item under parentTransform when given, otherwise under the scroll rect's
        /// content, keeping its local values (worldPositionStays false), then sets its anchored
        /// position. A null item does nothing.
        /// </summary>
        public static void AddContent(this ScrollRect scrollRect, RectTransform content, Vector2 contentPosition, Transform parentTransform = null)
        {
            if (content != null)
            {
                if (parentTransform != null)
                {
                    content.SetParent(parentTransform, false);
                }
                else
                {
                    content.SetParent(scrollRect.content, false);
                }
                content.anchoredPosition = contentPosition;
                scrollRect.Rebuild(CanvasUpdate.Layout);
            }
        }

        /// <summary>
        /// Places the item a distance from the start of one axis and keeps its other coordinate. On
        /// the vertical axis the distance is negated, because moving down from a top edge means
        /// negative y.
        /// </summary>
        public static void AddContent(this ScrollRect scrollRect, RectTransform content, RectTransform.Axis contentAxis, float distanceFromStart, RectTransform parentTransform = null)
        {
            if (contentAxis == RectTransform.Axis.Horizontal)
            {
                AddContent(scrollRect, content, new Vector2(distanceFromStart, content.anchoredPosition.y), parentTransform);
            }
            else
            {
                AddContent(scrollRect, content, new Vector2(content.anchoredPosition.x, -distanceFromStart), parentTransform);
            }
        }

        /// <summary>
        /// Appends the item at the current end of the content along the given axis and grows the
        /// content by the item's size.
        /// </summary>
        public static void AddContent(this ScrollRect scrollRect, RectTransform content, RectTransform.Axis contentAxis, RectTransform parentTransform = null)
        {
            if (contentAxis == RectTransform.Axis.Horizontal)
            {
                AddContentHorizontal(scrollRect, content, parentTransform);
            }
            else
            {
                AddContentVertical(scrollRect, content, parentTransform);
            }
        }

        /// <summary>
        /// The content width is read before resizing so it marks where the new item starts. Both x
        /// anchors go to 0, so the item is measured from the content's left edge and its width
        /// equals its own size. The final x puts its left edge on the old end: old width 300, item
        /// width 100, pivot 0.5 gives x = 300 + 50 = 350, left edge at 300. A given parentTransform
        /// is resized to the same new total, taken from the content's width and not its own.
        /// </summary>
        public static void AddContentHorizontal(this ScrollRect scrollRect, RectTransform content, RectTransform parentTransform = null)
        {
            if (content != null)
            {
                if (parentTransform != null)
                {
                    content.SetParent(parentTransform, false);
                }
                else
                {
                    content.SetParent(scrollRect.content, false);
                }
                var previousWidth = scrollRect.content.rect.width;
                content.anchorMin = new Vector2(0, content.anchorMin.y);
                content.anchorMax = new Vector2(0, content.anchorMax.y);
                content.anchoredPosition = new Vector2(0, content.anchoredPosition.y);
                scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, previousWidth + content.rect.width);
                if (parentTransform != null)
                {
                    parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, previousWidth + content.rect.width);
                }
                content.anchoredPosition = new Vector2(previousWidth + (content.rect.width * content.pivot.x), content.anchoredPosition.y);
                scrollRect.Rebuild(CanvasUpdate.Layout);
            }
        }

        /// <summary>
        /// Mirror of the horizontal append along y. Both y anchors go to 1 (top edge), and the
        /// final y puts the item's top edge at minus the old height: old height 200, item height
        /// 50, pivot 0.5 gives y = -200 - 25 = -225.
        /// </summary>
        public static void AddContentVertical(this ScrollRect scrollRect, RectTransform content, RectTransform parentTransform = null)
        {
            if (content != null)
            {
                if (parentTransform != null)
                {
                    content.SetParent(parentTransform, false);
                }
                else
                {
                    content.SetParent(scrollRect.content, false);
                }
                var previousHeight = scrollRect.content.rect.height;
                content.anchorMin = new Vector2(content.anchorMin.x, 1);
                content.anchorMax = new Vector2(content.anchorMax.x, 1);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0);
                scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, previousHeight + content.rect.height);
                if (parentTransform != null)
                {
                    parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, previousHeight + content.rect.height);
                }
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, -previousHeight - (content.rect.height * (1 - content.pivot.y)));
                scrollRect.Rebuild(CanvasUpdate.Layout);
            }
        }

        /// <summary>
        /// With entirelyVisible the item must be contained in the viewport, otherwise any overlap
        /// counts. The corners array is passed through unchanged. A null item logs an error and
        /// reports false.
        /// </summary>
        public static bool IsItemVisible(this ScrollRect scrollRect, RectTransform itemTransform, bool entirelyVisible, Vector3[] corners = null)
        {
            bool isVisible = false;
            if (itemTransform != null)
            {
                if (entirelyVisible)
                {
                    isVisible = scrollRect.viewport.Contains(itemTransform, corners);
                }
                else
                {
                    isVisible = scrollRect.viewport.Overlaps(itemTransform, corners);
                }
            }
            else
            {
                Common.Logger.LogError(scrollRect.GetType().ToString(), "Could not find item transform !");
            }
            return isVisible;
        }

        /// <summary>
        /// Subtracts the item's delta from the viewport from the content's anchored position,
        /// shifting the content so the item moves by that delta. The z part of the delta is
        /// dropped.
        /// </summary>
        public static void MoveContentToShowItem(this ScrollRect scrollRect, RectTransform itemTransform, RectTransform.Axis contentAxis)
        {
            if (itemTransform != null)
            {
                Vector2 delta = Vector2.zero;
                delta = scrollRect.GetItemDeltaFromViewport(itemTransform, contentAxis);
                scrollRect.content.anchoredPosition -= delta;
            }
            else
            {
                Common.Logger.LogError(scrollRect.GetType().ToString(), "Could not find item transform !");
            }
        }

        /// <summary>
        /// Returns zero when either argument is null.
        /// </summary>
        public static Vector3 GetItemDeltaFromViewport(this ScrollRect scrollRect, RectTransform itemTransform, RectTransform.Axis contentAxis)
        {
            Vector3 delta = Vector3.zero;
            if (scrollRect != null && itemTransform != null)
            {
                var viewport = scrollRect.viewport;
                delta = itemTransform.GetDeltaPositionToStayInRect(viewport, contentAxis, null);
            }
            return delta;
        }

        /// <summary>
        /// Horizontal wins whenever horizontal scrolling is enabled, even if vertical scrolling is
        /// enabled too.
        /// </summary>
        public static RectTransform.Axis GetPrincipalScrollAxis(this ScrollRect scrollRect)
        {
            if (scrollRect.horizontal == false)
            {
                return RectTransform.Axis.Vertical;
            }
            return RectTransform.Axis.Horizontal;
        }

        /// <summary>
        /// Any axis value other than the two enum members throws.
        /// </summary>
        public static void FocusOnItemCenter(this ScrollRect scroll, RectTransform item, RectTransform.Axis axis = RectTransform.Axis.Horizontal)
        {
            switch (axis)
            {
                case RectTransform.Axis.Horizontal:
                    scroll.horizontalNormalizedPosition = scroll.ComputeNormalizedPositionForCenteredItem(item, axis);
                    break;
                case RectTransform.Axis.Vertical:
                    scroll.verticalNormalizedPosition = scroll.ComputeNormalizedPositionForCenteredItem(item, axis);
                    break;
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Puts the item's left edge margin units to the right of the viewport's left edge.
        /// </summary>
        public static void FocusOnItemLeft(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            scroll.horizontalNormalizedPosition = scroll.ComputeNormalizedPositionForLeftItem(item, margin);
        }

        /// <summary>
        /// Puts the item's right edge margin units to the left of the viewport's right edge.
        /// </summary>
        public static void FocusOnItemRight(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            scroll.horizontalNormalizedPosition = scroll.ComputeNormalizedPositionForRightItem(item, margin);
        }

        /// <summary>
        /// Both ratios at 0.5 line the item's center up with the viewport's center.
        /// </summary>
        public static float ComputeNormalizedPositionForCenteredItem(this ScrollRect scroll, RectTransform item, RectTransform.Axis axis = RectTransform.Axis.Horizontal)
        {
            return scroll.ComputeNormalizedPosition(item, axis, 0.5f, 0.5f);
        }

        public static float ComputeNormalizedPositionForLeftItem(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            // Ratio 0 and item fraction 0 align the item's left edge with the viewport's left
            // edge; the negated margin shifts the view left so the item sits margin units inside.
            return scroll.ComputeNormalizedPosition(item, RectTransform.Axis.Horizontal, 0f, 0f, -margin);
        }

        public static float ComputeNormalizedPositionForRightItem(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            return scroll.ComputeNormalizedPosition(item, RectTransform.Axis.Horizontal, 1f, 1f, margin);
        }

        public static float ComputeNormalizedPositionForTopItem(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            // Ratio 1 and fraction 1 align the item's top edge with the viewport's top edge, with
            // margin units of space above it.
            return scroll.ComputeNormalizedPosition(item, RectTransform.Axis.Vertical, 1f, 1f, margin);
        }

        public static float ComputeNormalizedPositionForBottomItem(this ScrollRect scroll, RectTransform item, float margin = 0f)
        {
            // Aligns the item's bottom edge with the viewport's bottom edge, the negated margin
            // leaving space below.
            return scroll.ComputeNormalizedPosition(item, RectTransform.Axis.Vertical, 0f, 0f, -margin);
        }

        /// <summary>
        /// contentPivot is a fraction across the item along the axis, not a content pivot. The
        /// offset moves from the item's pivot to that fraction: width 100, pivot 0.5, fraction 0
        /// gives -50, the left edge. The point goes to world space and back into content-local
        /// space. The axis enum value (0 or 1) indexes x or y.
        /// </summary>
        public static Vector3 GetItemPositionRelativeToContent(this ScrollRect scroll, RectTransform item, RectTransform.Axis axis, float contentPivot = 0.5f)
        {
            RectTransform content = scroll.content.transform as RectTransform;
            Vector3 offset = Vector3.zero;
            offset[(int)axis] = (contentPivot - item.pivot[(int)axis]) * item.rect.size[(int)axis];
            Vector3 targetPosition = content.InverseTransformPoint(item.TransformPoint(offset));
            return targetPosition;
        }

        /// <summary>
        /// Measures the chosen point of the item in content space and hands it to the
        /// position-based overload below.
        /// </summary>
        public static float ComputeNormalizedPosition(this ScrollRect scroll, RectTransform item, RectTransform.Axis axis, float viewportRatio = 0.5f, float itemPivot = 0.5f, float offset = 0f)
        {
            Vector3 localTargetPosition = scroll.GetItemPositionRelativeToContent(item, axis, itemPivot);
            return scroll.ComputeNormalizedPosition((Vector2)localTargetPosition, axis, viewportRatio, offset);
        }

        /// <summary>
        /// Adding pivot × content size turns the local coordinate into a distance from the
        /// content's low edge. Subtracting viewport size × ratio gives where the viewport's low
        /// edge must sit, and dividing by the scrollable range (content minus viewport) normalizes
        /// it. Example: content 1000, pivot 0, viewport 400, point 500, ratio 0.5 gives (500 - 200)
        /// / 600 = 0.5. The result is clamped to 0–1.
        /// </summary>
        public static float ComputeNormalizedPosition(this ScrollRect scroll, Vector2 localPosition, RectTransform.Axis axis, float viewportRatio = 0.5f, float offset = 0f)
        {
            RectTransform content = scroll.content.transform as RectTransform;
            float contentSize = content.rect.size[(int)axis];
            float viewportSize = scroll.viewport.rect.size[(int)axis];
            float contentOffset = content.pivot[(int)axis] * contentSize;
            float viewportOffset = viewportSize * viewportRatio;
            float normalizedPosition = Mathf.Clamp01((localPosition[(int)axis] + contentOffset - viewportOffset + offset) / (contentSize - viewportSize));
            return normalizedPosition;
        }

        /// <summary>
        /// Runs the normalized formula backwards: 0.5 with content 1000, pivot 0, viewport 400,
        /// ratio 0.5 gives 0.5 × 600 + 200 = 500. The result is clamped to the content rect's
        /// extent along the axis. Only the component of normalizedPosition for the axis is read.
        /// </summary>
        public static float ComputePositionFromNormalized(this ScrollRect scroll, Vector2 normalizedPosition, RectTransform.Axis axis, float viewportRatio = 0.5f, float offset = 0f)
        {
            RectTransform content = scroll.content.transform as RectTransform;
            float contentMin = Mathf.Min(content.rect.min[(int)axis], content.rect.max[(int)axis]);
            float contentMax = Mathf.Max(content.rect.min[(int)axis], content.rect.max[(int)axis]);
            float contentSize = content.rect.size[(int)axis];
            float viewportSize = scroll.viewport.rect.size[(int)axis];
            float contentOffset = content.pivot[(int)axis] * contentSize;
            float viewportOffset = viewportSize * viewportRatio;
            float localPosition = Mathf.Clamp(normalizedPosition[(int)axis] * (contentSize - viewportSize) - contentOffset + viewportOffset - offset, contentMin, contentMax);
            return localPosition;
        }
    }
}
