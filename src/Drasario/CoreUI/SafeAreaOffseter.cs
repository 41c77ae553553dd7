/*
 * Pulls chosen edges of a RectTransform inward to match Screen.safeArea. Awake records the
 * starting offsets. Start disables the component on Apple TV or when no parent CanvasScaler is
 * found; otherwise it applies the offset for the current orientation. LateUpdate reapplies it
 * whenever Screen.orientation changes. Pixel insets are computed once per orientation and cached
 * statically across all instances, then divided by lossyScale-based factors before being written
 * to offsetMin and offsetMax.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Platforms;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="UnityEngine.MonoBehaviour" />
    [RequireComponent(typeof(RectTransform))]
    public class SafeAreaOffseter : MonoBehaviour
    {
        /// <summary>
        /// Distances in screen pixels between the safe area and the screen edges: left and bottom
        /// are zero or positive, while right and top are zero or negative, matching the sign that
        /// offsetMax expects for an inward edge.
        /// </summary>
        private struct Offset
        {
            public float LeftOffset;
            public float RightOffset;
            public float TopOffset;
            public float BottomOffset;

            public Offset(float leftOffset, float rightOffset, float topOffset, float bottomOffset)
            {
                LeftOffset = leftOffset;
                RightOffset = rightOffset;
                TopOffset = topOffset;
                BottomOffset = bottomOffset;
            }
        }


        /// <summary>
        /// Static, so the first instance to see an orientation computes it and every later instance
        /// reuses it; an entry is never recomputed while the orientation stays the same.
        /// </summary>
        private static Dictionary<ScreenOrientation, Offset> _orientationsOffsets;

        /// <summary>
        /// Left and right are applied by default, top and bottom are not.
        /// </summary>
        [SerializeField]
        private bool _applyLeft = true;
        [SerializeField]
        private bool _applyRight = true;
        [SerializeField]
        private bool _applyTop = false;
        [SerializeField]
        private bool _applyBottom = false;

        /// <summary>
        /// Compared against in LateUpdate; Start overwrites it through OrientationChanged before
        /// any LateUpdate runs.
        /// </summary>
        private ScreenOrientation _previousOrientation = ScreenOrientation.AutoRotation;

        private RectTransform _rectTransform;
        private CanvasScaler _canvasScaler;
        private RectTransform _canvasScalerRectTransform;

        /// <summary>
        /// Baseline captured in Awake; ApplyOffset always builds from these, so repeated applies do
        /// not accumulate.
        /// </summary>
        private Vector2 _initialOffsetMin = Vector2.zero;
        private Vector2 _initialOffsetMax = Vector2.zero;


        private void Awake()
        {
            _rectTransform = transform as RectTransform;
            _initialOffsetMin = _rectTransform.offsetMin;
            _initialOffsetMax = _rectTransform.offsetMax;
        }

        private void Start()
        {
            // On Apple TV the component turns itself off before any canvas lookup, so no offset is
            // ever applied there.
            if (DeviceHelper.IsAppleTV())
            {
                enabled = false;
                return;
            }

            // GetComponentInParent also checks this object itself before walking up the parents.
            _canvasScaler = _rectTransform.GetComponentInParent<CanvasScaler>();
            if (_canvasScaler == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Failed to retrieve CanvasScaler reference: disabling component!");
                enabled = false;
                return;
            }

            // The scaler's RectTransform supplies the rect size and lossyScale used to correct the
            // scale in ApplyOffset.
            _canvasScalerRectTransform = _canvasScaler.transform as RectTransform;
            if (_canvasScalerRectTransform == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Failed to retrieve CanvasScaler RectTransform reference: disabling component!");
                enabled = false;
                return;
            }

            // Always default to the current screen orientation.
            OrientationChanged(Screen.orientation);
        }

        private void LateUpdate()
        {
            if (!enabled)
            {
                return;
            }

            ScreenOrientation currentOrientation = Screen.orientation;

            // Only a change triggers work, and the cache means a revisited orientation skips
            // recomputation.
            if (currentOrientation != _previousOrientation)
            {
                OrientationChanged(currentOrientation);
            }
        }

        private void OnDestroy()
        {
            _rectTransform = null;
            _canvasScaler = null;
            _canvasScalerRectTransform = null;
        }

        /// <summary>
        /// Called when the orientation of the screen has changed, also called when this component is enabled and should use its correct offsets.
        /// </summary>
        /// <param name="orientation">Current orientation of the screen.</param>
        private void OrientationChanged(ScreenOrientation orientation)
        {
            // The orientation is recorded first so the next LateUpdate sees no change.
            _previousOrientation = orientation;

            if (_orientationsOffsets == null)
            {
                _orientationsOffsets = new Dictionary<ScreenOrientation, Offset>();
            }

            // if there is not any cache for the current screen orientation, compute the offset and store it for future
            if (!_orientationsOffsets.TryGetValue(orientation, out Offset offset))
            {
                // Cache miss: the insets are read from the current Screen.safeArea.
                offset = ComputeOffset();
                _orientationsOffsets.Add(orientation, offset);
            }

            ApplyOffset(offset, orientation);
        }

        /// <summary>
        /// Computes the offset this component needs to use to mimic <see cref="Screen.safeArea">Screen.Safe Area</see>.
        /// </summary>
        /// <returns>The computed offset from safe area</returns>
        private Offset ComputeOffset()
        {
            Rect safeArea = Screen.safeArea;

            // Example: on a 2436x1125 screen with safe area x 132, y 63, width 2172, height 1062,
            // this gives left 132, right 2304-2436 = -132, top 1125-1125 = 0 and bottom 63.
            float leftOffset = safeArea.xMin;
            float rightOffset = safeArea.xMax - Screen.width;
            float topOffset = safeArea.yMax - Screen.height;
            float bottomOffset = Screen.safeArea.yMin;

            return new Offset(leftOffset, rightOffset, topOffset, bottomOffset);
        }

        private void ApplyOffset(Offset offset, ScreenOrientation orientation)
        {
            // Pixel insets are divided by this factor; when the canvas rect width equals the
            // reference width, it stays the full lossyScale.x, so a factor of 2 turns a 132 px
            // inset into 66, otherwise it is divided by the canvas's lossyScale.x.
            float scale = _rectTransform.lossyScale.x;
            float width = _rectTransform.sizeDelta.x;
            float height = _rectTransform.sizeDelta.y;

            Vector2 initialOffsetMin = _initialOffsetMin;
            Vector2 initialOffsetMax = _initialOffsetMax;

            // Differing anchors mean the axis stretches with its parent; an axis that is neither
            // stretched nor touched by an applied edge gets its size restored at the end.
            bool isWidthAnchored = _rectTransform.anchorMin.x != _rectTransform.anchorMax.x;
            bool isHeightAnchored = _rectTransform.anchorMin.y != _rectTransform.anchorMax.y;

            // Exact float comparison between the reference resolution and the canvas rect size.
            if (_canvasScaler.referenceResolution.x != _canvasScalerRectTransform.rect.width)
            {
                scale /= _canvasScalerRectTransform.lossyScale.x;
            }

            float scaleY = _rectTransform.lossyScale.y;

            if (_canvasScaler.referenceResolution.y != _canvasScalerRectTransform.rect.height)
            {
                scaleY /= _canvasScalerRectTransform.lossyScale.y;
            }

            // Left adds the initial x offset before dividing by scale, so the initial offset is
            // scaled too, while bottom uses the inset alone; for example left 132, initial 10,
            // scale 2 gives an offsetMin.x of 71.
            if (_applyLeft && _applyBottom)
            {
                isWidthAnchored = true;
                isHeightAnchored = true;
                _rectTransform.offsetMin = Vector2.right * (offset.LeftOffset + initialOffsetMin.x) / (scale) + Vector2.up * offset.BottomOffset / scaleY;
            }
            else if (_applyLeft && !_applyBottom)
            {
                isWidthAnchored = true;
                // With only left applied, y keeps the unscaled initial offsetMin.y.
                _rectTransform.offsetMin = Vector2.right * (offset.LeftOffset + initialOffsetMin.x) / (scale) + Vector2.up * initialOffsetMin.y;
            }
            else if (!_applyLeft && _applyBottom)
            {
                isHeightAnchored = true;
                // With only bottom applied, x keeps the unscaled initial offsetMin.x.
                _rectTransform.offsetMin = Vector2.up * offset.BottomOffset / scaleY + Vector2.right * initialOffsetMin.x;
            }

            if (_applyRight && _applyTop)
            {
                // Example: right -132, initial 0 and scale 2 give an offsetMax.x of -66, pulling
                // the right edge 66 units inward.
                _rectTransform.offsetMax = Vector2.right * (offset.RightOffset + initialOffsetMax.x) / scale + Vector2.up * offset.TopOffset / scaleY;
                isWidthAnchored = true;
                isHeightAnchored = true;
            }
            else if (_applyRight && !_applyTop)
            {
                _rectTransform.offsetMax = Vector2.right * (offset.RightOffset + initialOffsetMax.x) / scale + Vector2.up * initialOffsetMax.y;
                isWidthAnchored = true;
            }
            else if (!_applyRight && _applyTop)
            {
                // With only top applied, x keeps the unscaled initial offsetMax.x.
                _rectTransform.offsetMax = Vector2.up * offset.TopOffset / scaleY + Vector2.right * initialOffsetMax.x;
                isHeightAnchored = true;
            }

            // Writing offsetMin or offsetMax also rewrites the other axis from the initial
            // offsets, which can change its size; for an unstretched, untouched axis this puts
            // back the width or height read at the start.
            if (!isWidthAnchored)
            {
                _rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            }
            if (!isHeightAnchored)
            {
                _rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            }
        }
    }
}
