using Drasario.Core;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <inheritdoc cref="UnityEngine.MonoBehaviour" />
    [RequireComponent(typeof(RectTransform))]
    public class SafeAreaEnlarger : MonoBehaviour
    {
        private enum EnlargementSetting
        {
            Ignore,
            Halve,
            Full
        }
        /// <summary>
        /// Pixel amounts added to the original sizeDelta, one per axis.
        /// </summary>
        private struct Offset
        {
            public float WidthOffset, HeightOffset;

            public Offset(float widthOffset, float heightOffset)
            {
                WidthOffset = widthOffset;
                HeightOffset = heightOffset;
            }
        }


        /// <summary>
        /// Cache per instance, keyed by orientation; each orientation is computed once, from the
        /// safe area at that moment.
        /// </summary>
        private System.Collections.Generic.Dictionary<ScreenOrientation, Offset> _orientationsOffsets;

        [SerializeField, Tooltip("This setting will help enlarge the width based on the difference between the screen width and the safe area width.")]
        private EnlargementSetting _widthSetting;
        [SerializeField, Tooltip("This setting will help enlarge the height based on the difference between the screen height and the safe area height.")]
        private EnlargementSetting _heightSetting;

        /// <summary>
        /// AutoRotation is never returned by Screen.orientation, so the first check in LateUpdate
        /// always differs from the start value.
        /// </summary>
        private ScreenOrientation _previousOrientation = ScreenOrientation.AutoRotation;

        private RectTransform _rectTransform;
        private Vector2 _originalSizeDelta;


        private void Awake()
        {
            _rectTransform = transform as RectTransform;
            // Captured once, so every offset is added to the authored size and repeated
            // applications do not add up.
            _originalSizeDelta = _rectTransform.sizeDelta;
        }

        private void Start()
        {
            // Always default to the current screen orientation.
            OrientationChanged(Screen.orientation);
        }

        private void LateUpdate()
        {
            ScreenOrientation currentOrientation = Screen.orientation;

            if (currentOrientation != _previousOrientation)
            {
                OrientationChanged(currentOrientation);
            }
        }

        private void OnDestroy()
        {
            _rectTransform = null;
        }

        /// <summary>
        /// Called when the orientation of the screen has changed, also called when this component is enabled and should use its correct offsets.
        /// </summary>
        /// <param name="orientation">Current orientation of the screen.</param>
        private void OrientationChanged(ScreenOrientation orientation)
        {
            _previousOrientation = orientation;

            if (_orientationsOffsets == null)
            {
                _orientationsOffsets = new System.Collections.Generic.Dictionary<ScreenOrientation, Offset>();
            }

            Offset offset;
            // if there is not any cache for the current screen orientation, compute the offset and store it for future
            if (!_orientationsOffsets.TryGetValue(orientation, out offset))
            {
                offset = ComputeOffset();
                _orientationsOffsets.Add(orientation, offset);
            }

            ApplyOffset(offset);
        }

        /// <summary>
        /// Computes the offset this component needs to use to mimic <see cref="Screen.safeArea">Screen.Safe Area</see> compensate from <see cref="Screen.width"/>.
        /// </summary>
        /// <returns>The computed offset from safe area</returns>
        private Offset ComputeOffset()
        {
            Rect safeArea = Screen.safeArea;
            var screenWidth = Screen.width;
            // These max values are not used in the computation.
            var safeAreaMaxX = safeArea.xMax;
            var screenHeight = Screen.height;
            var safeAreaMaxY = safeArea.yMax;

            float widthOffset = ComputeSizeOffsetFromSetting(screenWidth, safeArea.width, _widthSetting);
            float heightOffset = ComputeSizeOffsetFromSetting(screenHeight, safeArea.height, _heightSetting);

            return new Offset(widthOffset, heightOffset);
        }

        /// <summary>
        /// Screen width 1125 with a safe area width of 1037 gives a difference of 88: Halve returns
        /// 44, Full returns 88, Ignore returns 0.
        /// </summary>
        private float ComputeSizeOffsetFromSetting(float screenSize, float safeAreaSize, EnlargementSetting setting)
        {
            if (setting == EnlargementSetting.Ignore)
            {
                return 0.0f;
            }

            // The difference is in screen pixels, so it is converted to canvas units using the
            // scale factor of the root canvas.
            var difference = screenSize - safeAreaSize;
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                difference /= canvas.rootCanvas.scaleFactor;
            }
            if (setting == EnlargementSetting.Halve)
            {
                return difference / 2.0f;
            }

            return difference;
        }

        private void ApplyOffset(Offset offset)
        {
            var newSizeDelta = _rectTransform.sizeDelta;
            newSizeDelta.x = _originalSizeDelta.x + offset.WidthOffset;
            newSizeDelta.y = _originalSizeDelta.y + offset.HeightOffset;

            _rectTransform.sizeDelta = newSizeDelta;
        }
    }
}
