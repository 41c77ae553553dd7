/*
 * Extension helpers for RectTransform geometry. They map another rect's world corners into a
 * rect's local space, test overlap and containment, compute and apply a translation that pulls a
 * rect back inside a container, and clear children. Most methods take an optional four-element
 * corners buffer so a caller can reuse one array; when it is null a new array is made per call.
 * The in-rect methods share one flow: GetCornersInLocalSpace maps the rect into the container's
 * local space, the corners are reduced to their min and max, and each axis is compared with the
 * container's rect.
 */
using System;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public static class RectTransformExtensions
    {
            /// <summary>
        /// Stretches the <paramref name="rect"/> <see cref="RectTransform"/> to fit its parent's dimensions.
        /// </summary>
        /// <param name="rect">The <see cref="RectTransform"/> to stretch onto its parent.</param>
        public static void StretchToParentSize(this RectTransform rect)
        {
            rect.anchoredPosition = Vector2.zero;
            // Anchors at (0,0) and (1,1) together with a zero sizeDelta make the rect's edges
            // coincide with the parent's edges, whatever the parent's size.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
        }

        /// <summary>
        /// Fills corners with otherTransform's world corners in GetWorldCorners order (bottom-left,
        /// top-left, top-right, bottom-right), then converts each one into rectTransform's local
        /// space. The array needs at least four elements.
        /// </summary>
        public static void GetCornersInLocalSpace(this RectTransform rectTransform, RectTransform otherTransform, Vector3[] corners)
        {
            otherTransform.GetWorldCorners(corners);

            for (int i = 0; i < corners.Length; ++i)
            {
                corners[i] = rectTransform.InverseTransformPoint(corners[i]);
            }
        }

        /// <summary>
        /// The Rect starts at the bottom-left world corner, with width from top-right minus
        /// bottom-left x and height from top-left minus bottom-left y; e.g. corners (0,0), (0,50),
        /// (100,50), (100,0) give Rect(0, 0, 100, 50). The z of each corner is dropped.
        /// </summary>
        public static Rect ToWorldSpace(this RectTransform rectTransform, Vector3[] corners = null)
        {
            if (corners == null)
            {
                corners = new Vector3[4];
            }

            rectTransform.GetWorldCorners(corners);

            return new Rect(corners[0], new Vector2(corners[2].x - corners[0].x, corners[1].y - corners[0].y));
        }

        /// <summary>
        /// Brings otherTransform's corners into this rect's local space and takes their
        /// axis-aligned bounds, then tests that box against this rect with Rect.Overlaps. A rotated
        /// other rect is therefore judged by its bounding box.
        /// </summary>
        public static bool Overlaps(this RectTransform rectTransform, RectTransform otherTransform, Vector3[] corners = null)
        {
            if (corners == null)
            {
                corners = new Vector3[4];
            }

            rectTransform.GetCornersInLocalSpace(otherTransform, corners);

            Vector3 bottomLeft, topRight;
            bottomLeft = new Vector3();
            topRight = new Vector3();
            GetMinMaxFromVector3s(corners, out bottomLeft, out topRight);

            Rect otherRect = Rect.MinMaxRect(bottomLeft.x, bottomLeft.y, topRight.x, topRight.y);

            return rectTransform.rect.Overlaps(otherRect);
        }

        /// <summary>
        /// True only when every corner of otherTransform, in this rect's local space, lies within
        /// this rect's bounds, edges included; a single corner outside returns false.
        /// </summary>
        public static bool Contains(this RectTransform rectTransform, RectTransform otherTransform, Vector3[] corners = null)
        {
            if (corners == null)
            {
                corners = new Vector3[4];
            }

            rectTransform.GetCornersInLocalSpace(otherTransform, corners);

            for (int i = 0; i < corners.Length; ++i)
            {
                if (corners[i].x < rectTransform.rect.xMin || corners[i].x > rectTransform.rect.xMax || corners[i].y < rectTransform.rect.yMin || corners[i].y > rectTransform.rect.yMax)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// If 'rectTransformEffectif' exceed from 'containerTransform' in any axis, do translation to avoid exceeding. If 'rectTransformEffectif' in exceed from all axes, it only avoid exceeding on the first axe.
        /// Consider that rectTransform and containerTransform have the same parent
        /// </summary>
        public static void StayInRect(this RectTransform rectTransform, RectTransform containerTransform, Vector3[] corners = null)
        {
            // Subtracting the delta shifts the rect by its overshoot, back inside the container on
            // each axis where it exceeded.
            var localPosDelta = rectTransform.GetDeltaPositionToStayInRect(containerTransform, corners);
            rectTransform.localPosition -= localPosDelta;
        }

        /// <summary>
        /// Same as the two-axis overload, but only the given axis is corrected.
        /// </summary>
        public static void StayInRect(this RectTransform rectTransform, RectTransform containerTransform, RectTransform.Axis axis, Vector3[] corners = null)
        {
            var localPosDelta = rectTransform.GetDeltaPositionToStayInRect(containerTransform, axis, corners);
            rectTransform.localPosition -= localPosDelta;
        }

        /// <summary>
        /// If 'rectTransformEffectif' exceed from 'containerTransform' in any axis, return Local position deltato avoid exceeding. If 'rectTransformEffectif' in exceed from all axes, it only avoid exceeding on the first axe.
        /// </summary>
        public static Vector3 GetDeltaPositionToStayInRect(this RectTransform rectTransform, RectTransform containerTransform, Vector3[] corners = null)
        {
            if (corners == null)
            {
                corners = new Vector3[4];
            }

            // The rect's corners are expressed in the container's local space so they compare
            // directly with containerTransform.rect.
            containerTransform.GetCornersInLocalSpace(rectTransform, corners);
            Vector3 minCorner = corners[0];
            Vector3 maxCorner = corners[0];
            for (int i = 1; i < corners.Length; ++i)
            {
                minCorner = Vector3.Min(minCorner, corners[i]);
                maxCorner = Vector3.Max(maxCorner, corners[i]);
            }

            Vector3 returnLocalPositionDelta = Vector2.zero;
            Rect containerRect = containerTransform.rect;

            // Overshoot past the left edge takes priority over the right edge. If a rect that
            // overshoots right is narrower than the container, the delta aligns their right edges;
            // otherwise their left edges are aligned. Example: a container from -100 to 100 and a
            // rect from 60 to 160 give a delta of 60, which moves the rect to 0..100.
            if (minCorner.x < containerRect.xMin)
            {
                returnLocalPositionDelta.x = minCorner.x - containerRect.xMin;
            }
            else if (maxCorner.x > containerRect.xMax)
            {
                if (maxCorner.x - minCorner.x < containerRect.width)
                {
                    returnLocalPositionDelta.x = maxCorner.x - containerRect.xMax;
                }
                else
                {
                    returnLocalPositionDelta.x = minCorner.x - containerRect.xMin;
                }
            }

            // The vertical axis is checked independently of the horizontal one, with the top edge
            // taking priority. A rect at least as tall as the container has its top aligned with
            // the container's top.
            if (maxCorner.y > containerRect.yMax)
            {
                returnLocalPositionDelta.y = maxCorner.y - containerRect.yMax;
            }
            else if (minCorner.y < containerRect.yMin)
            {
                if (maxCorner.y - minCorner.y < containerRect.height)
                {
                    returnLocalPositionDelta.y = minCorner.y - containerRect.yMin;
                }
                else
                {
                    returnLocalPositionDelta.y = maxCorner.y - containerRect.yMax;
                }
            }
            return returnLocalPositionDelta;
        }

        /// <summary>
        /// If 'rectTransformEffectif' exceed from 'containerTransform' in 'axis' axe, return Local position delta to avoid exceeding.
        /// </summary>
        public static Vector3 GetDeltaPositionToStayInRect(this RectTransform rectTransform, RectTransform containerTransform, RectTransform.Axis axis, Vector3[] corners = null)
        {
            if (corners == null)
            {
                corners = new Vector3[4];
            }

            containerTransform.GetCornersInLocalSpace(rectTransform, corners);
            Vector3 minCorner = corners[0];
            Vector3 maxCorner = corners[0];
            for (int i = 1; i < corners.Length; ++i)
            {
                minCorner = Vector3.Min(minCorner, corners[i]);
                maxCorner = Vector3.Max(maxCorner, corners[i]);
            }

            Vector3 returnLocalPositionDelta = Vector2.zero;
            Rect containerRect = containerTransform.rect;
            // Only the requested axis is tested, with the same rules as the two-axis overload; the
            // other delta component stays zero.
            if (axis == RectTransform.Axis.Horizontal)
            {
                if (minCorner.x < containerRect.xMin)
                {
                    returnLocalPositionDelta.x = minCorner.x - containerRect.xMin;
                }
                else if (maxCorner.x > containerRect.xMax)
                {
                    if (maxCorner.x - minCorner.x < containerRect.width)
                    {
                        returnLocalPositionDelta.x = maxCorner.x - containerRect.xMax;
                    }
                    else
                    {
                        returnLocalPositionDelta.x = minCorner.x - containerRect.xMin;
                    }
                }
            }
            else
            {
                if (maxCorner.y > containerRect.yMax)
                {
                    returnLocalPositionDelta.y = maxCorner.y - containerRect.yMax;
                }
                else if (minCorner.y < containerRect.yMin)
                {
                    if (maxCorner.y - minCorner.y < containerRect.height)
                    {
                        returnLocalPositionDelta.y = minCorner.y - containerRect.yMin;
                    }
                    else
                    {
                        returnLocalPositionDelta.y = maxCorner.y - containerRect.yMax;
                    }
                }
            }

            return returnLocalPositionDelta;
        }

        /// <summary>
        /// Computes the component-wise min and max, so each result can mix components from
        /// different vectors. vectors[0] is read unconditionally, so the array needs at least one
        /// element.
        /// </summary>
        public static void GetMinMaxFromVector3s(Vector3[] vectors, out Vector3 minVector, out Vector3 maxVector)
        {
            minVector = vectors[0];
            maxVector = vectors[0];
            for (int i = 1; i < vectors.Length; i++)
            {
                minVector = Vector3.Min(minVector, vectors[i]);
                maxVector = Vector3.Max(maxVector, vectors[i]);
            }
        }

        /// <summary>
        /// DestroyImmediate all children of target transform.
        /// </summary>
        public static void DestroyChildren(this RectTransform rectTransform)
        {
            //	Cast to Transform gets rid of ambiguity. As RectTransform inherits from Transform it doesn't come with a
            //  default choice.
            Transform transform = rectTransform;
            // DestroyImmediate removes the child at once, so childCount drops and index 0 is
            // always the next remaining child. Destroy would defer removal, and this loop would
            // never end.
            while (transform.childCount > 0)
            {
                UnityEngine.Object.DestroyImmediate(transform.GetChild(0).gameObject);
            }
        }
    }
}
