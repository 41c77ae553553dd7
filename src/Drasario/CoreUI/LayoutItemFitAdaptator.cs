/*
 * Scales a RectTransform uniformly so that a whole number of fixed-size items exactly fills one
 * axis of a reference rect. It then resizes that rect along the axis so the scaled result spans
 * the reference. ComputeTargetSize finds the item-grid lengths just below and just above the
 * reference length. ComputeScaleRatio picks one of them by ResizeMode and returns reference length
 * divided by chosen length. AdaptScale applies that ratio on Start and, optionally, every frame.
 */
using Drasario.Common;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class LayoutItemFitAdaptator : MonoBehaviour
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public enum ResizeMode
        {
            Adapted,
            AlwaysEnlarged,
            AlwaysReduced
        }

        [SerializeField]
        private bool _adaptOnStart = true;

        [Header("Options")]
        [Tooltip("The RectTranform that get the scale and the size adapt.")]
        [SerializeField]
        private RectTransform _rectTranform;

        [Tooltip("The reference RectTranform to compute the new adapted size and scale.")]
        [SerializeField]
        private RectTransform _referenceRectTransform;

        [SerializeField]
        private bool _adaptOnUpdate;

        [Tooltip("If items are in Horizontal or Vetricals")]
        [SerializeField]
        private Axis _itemsAxis;

        [Tooltip("Choose if size must be always Enlarged Reduced or Adapted.")]
        [SerializeField]
        private ResizeMode _rectResizeMode;

        [Header("Sizes")]
        [SerializeField]
        private float _itemSize = 100;
        [SerializeField]
        private float _padding;
        [SerializeField]
        private float _spacing;
        [SerializeField]
        private float _fitOffset;

        /// <summary>
        /// Reused each run. Only x and y are overwritten, so z stays 1.
        /// </summary>
        private Vector3 _localScale = new Vector3(1.0f, 1.0f, 1.0f);

        // Use this for initialization
        private void Start()
        {
            if (_adaptOnStart)
            {
                AdaptScale();
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // Recomputes every frame, which tracks reference resizes without needing any event.
            if (_adaptOnUpdate)
            {
                AdaptScale();
            }
        }

        private void AdaptScale()
        {
            if (_rectTranform == null || _referenceRectTransform == null)
            {
                Logger.LogError(GetType().Name, "One of Rects null");
                return;
            }

            var scaleRatio = ComputeScaleRatio();

            // A non-positive ratio would flip or collapse the rect and would divide by zero below,
            // so it falls back to no scaling.
            if (scaleRatio <= 0)
            {
                scaleRatio = 1;
            }

            _localScale.x = scaleRatio;
            _localScale.y = scaleRatio;

            _rectTranform.localScale = _localScale;
            // The size is divided by the ratio so that, once scaled, the rect spans the reference
            // exactly. For a 300 wide reference at ratio 1.2, the width becomes 250.
            if (_itemsAxis == Axis.Horizontal)
                _rectTranform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _referenceRectTransform.rect.width / scaleRatio);
            else if (_itemsAxis == Axis.Vertical)
                _rectTranform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _referenceRectTransform.rect.height / scaleRatio);
        }

        private float ComputeScaleRatio()
        {
            // Also blocks the grid loop in ComputeTargetSize, which grows by itemSize each step.
            if (_itemSize <= 0)
            {
                Logger.LogError(GetType().Name, "ItemSize must be > 0");
                return 1;
            }

            float areaSize;

            if (_itemsAxis == Axis.Horizontal)
            {
                areaSize = _referenceRectTransform.rect.width;
            }
            else
            {
                areaSize = _referenceRectTransform.rect.height;
            }

            if (areaSize <= 0)
            {
                return 1;
            }

            float smallSize;
            float largeSize;
            ComputeTargetSize(areaSize, out smallSize, out largeSize);

            float sizeToFit;

            switch (_rectResizeMode)
            {
                // Picks whichever grid length is nearer the area. With area 300, small 250 and
                // large 370, the distances are 50 and 70, so small wins and the ratio is 1.2.
                case ResizeMode.Adapted:
                    if (Mathf.Abs(areaSize - smallSize) < Mathf.Abs(areaSize - largeSize))
                    {
                        sizeToFit = smallSize;
                    }
                    else
                    {
                        sizeToFit = largeSize;
                    }
                    break;
                // The larger grid length gives a ratio at or below 1, which shrinks the content.
                case ResizeMode.AlwaysReduced:
                    sizeToFit = largeSize;
                    break;
                // The smaller grid length gives a ratio of 1 or more, which enlarges the content.
                case ResizeMode.AlwaysEnlarged:
                    sizeToFit = smallSize;
                    break;
                default:
                    Logger.LogError(GetType().Name, "Unknow ResizeMode " + _rectResizeMode);
                    sizeToFit = areaSize;
                    break;
            }

            if (sizeToFit <= 0)
            {
                return 1;
            }

            return areaSize / sizeToFit;
        }

        /// <summary>
        /// Worked example with item 100, padding 10, spacing 20, offset 0 and target 300. Preferred
        /// size steps 110, 240, 370. Large is 370, and small is 370 - 100 - 20 = 250. When the
        /// target is no larger than one padded item, both outputs are the target plus the offset,
        /// so with a zero offset the ratio is 1.
        /// </summary>
        private void ComputeTargetSize(float targetRectSize, out float smallSize, out float largeSize)
        {
            float preferedSize = _padding + _itemSize;

            if (targetRectSize <= preferedSize)
            {
                smallSize = targetRectSize + _fitOffset;
                largeSize = targetRectSize + _fitOffset;
                return;
            }

            while (preferedSize < targetRectSize)
            {
                preferedSize += _itemSize + _spacing;
            }

            largeSize = preferedSize + _fitOffset;
            smallSize = preferedSize - _itemSize - _spacing + _fitOffset;
        }
    }
}
