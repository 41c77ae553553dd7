/*
 * Scrolls a TextMeshPro label sideways when its preferred width exceeds this object's rect,
 * looping it with a cloned copy so the text appears to wrap around. Awake clones the label as its
 * child, Start picks left-to-right or right-to-left settings, and each enable or text change of
 * the label runs ToggleScrolling. That either resets the layout after a frame or resizes the
 * label, lays out the clone beside it and starts ScrollCoroutine. Both paths share one coroutine
 * handle, so StopScroll cancels whichever is running.
 */
using System.Collections;
using Drasario.Core;
using Drasario.Core.Localization;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class TextOverflowScroller : MonoBehaviour
    {
        [SerializeField] private float _scrollSpeed = 100f;
        [SerializeField] private float _delayBetweenScrolls = 1f;
        [SerializeField] private float _xOffset = 100f;
        [SerializeField] private TMPro.TextMeshProUGUI _textElement;
        [SerializeField] private RectTransform _textElementTransform;

        [SerializeField] private bool _overrideScrollingDirection;
        [SerializeField] private LanguageSpecificSettings _scrollingDirectionOverride = LTR_SETTINGS;

        private Coroutine _scrollCoroutine;

        private TMPro.TextMeshProUGUI _duplicateElement;
        private RectTransform _duplicateElementTransform;
        private RectTransform _rectTransform;

        private LanguageSpecificSettings _currentSettings = LTR_SETTINGS;

        /// <summary>
        /// LTR anchors the clone one label-width to the right (anchor x 1 to 2) and scrolls toward
        /// negative x; RTL anchors it at the left edge (0 to 0) and scrolls toward positive x.
        /// </summary>
        private static readonly LanguageSpecificSettings LTR_SETTINGS = new(1, 2, -1);
        private static readonly LanguageSpecificSettings RTL_SETTINGS = new(-1, 0, 1);

        [System.Serializable]
        private struct LanguageSpecificSettings
        {
            public int XAnchorMin, XAnchorMax, ScrollCoefficient;

            public LanguageSpecificSettings(int xAnchorMin, int xAnchorMax, int scrollCoefficient)
            {
                XAnchorMin = xAnchorMin;
                XAnchorMax = xAnchorMax;
                ScrollCoefficient = scrollCoefficient;
            }
        }

        /// <summary>
        /// Copies text, margin and color from the label and places the clone by the active
        /// settings, with its left offset set to _xOffset. The active settings are the serialized
        /// override when _overrideScrollingDirection is set, otherwise the language-based ones.
        /// </summary>
        public void UpdateDuplicateElement()
        {
            _duplicateElement.text = _textElement.text;
            _duplicateElement.margin = _textElement.margin;

            var settings = _overrideScrollingDirection ? _scrollingDirectionOverride : _currentSettings;

            var anchorMin = _duplicateElementTransform.anchorMin;
            anchorMin.x = settings.XAnchorMin;
            anchorMin.y = 0;
            _duplicateElementTransform.anchorMin = anchorMin;

            var anchorMax = _duplicateElementTransform.anchorMax;
            anchorMax.x = settings.XAnchorMax;
            anchorMax.y = 1;
            _duplicateElementTransform.anchorMax = anchorMax;

            var offsetMin = _duplicateElementTransform.offsetMin;
            offsetMin.x = _xOffset;
            offsetMin.y = 0;
            _duplicateElementTransform.offsetMin = offsetMin;

            var offsetMax = _duplicateElementTransform.offsetMax;
            offsetMax.x = 1;
            offsetMax.y = 1;
            _duplicateElementTransform.offsetMax = offsetMax;

            _duplicateElementTransform.localScale = new Vector3(1,1,1);
            _duplicateElementTransform.anchoredPosition = new Vector3(0,0,0);
            _duplicateElement.gameObject.SetActive(true);
            _duplicateElement.ForceMeshUpdate();

            _duplicateElement.color = _textElement.color;
        }

        private void Awake()
        {
            // This rect's width is the visible width that ToggleScrolling compares the label
            // against.
            _rectTransform = transform as RectTransform;
            CreateDuplicate();
        }

        private void Start()
        {
            UpdateSettings();
        }

        private void OnEnable()
        {
            ToggleScrolling();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
        }

        private void OnDisable()
        {
            StopScroll();
            TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
        }

        private void OnDestroy()
        {
            StopScrollCoroutine();

            if(_duplicateElement != null)
            {
                Destroy(_duplicateElement.gameObject);
                _duplicateElement = null;
            }

            _duplicateElementTransform = null;
        }

        private void UpdateSettings()
        {
            // Only the "ara" code switches to right-to-left; every other code uses LTR. This runs
            // only from Start, so a later language change leaves the settings as they were.
            if (LanguageManager.Instance.SelectedLanguageCode == "ara")
            {
                _currentSettings = RTL_SETTINGS;
                return;
            }

            _currentSettings = LTR_SETTINGS;
        }

        private void OnTextChanged(Object obj)
        {
            // TMP raises this event for every text object, including the clone whose text this
            // component rewrites; comparing instance IDs limits it to the label, so rewriting the
            // clone never re-enters ToggleScrolling.
            if (obj.GetInstanceID() != _textElement.GetInstanceID())
            {
                return;
            }

            ToggleScrolling();
        }

        private void ToggleScrolling()
        {
            // Stopping first guarantees a single running coroutine and a cleared clone before the
            // new layout is chosen.
            StopScroll();
            float width = _rectTransform.rect.width;
            
            // We don't need to scroll the text since we already shows the entire string.
            if (_textElement.preferredWidth <= width)
            {
                OnNoScroll();
                return;
            }

            // Example: a 300-wide text in a 200-wide rect gives 100, so sizeDelta.x becomes 100
            // and the label shifts right by 50.
            float extendedSeize = _textElement.preferredWidth - width;
            _textElementTransform.sizeDelta = new Vector2(extendedSeize, 0);
            _textElementTransform.anchoredPosition = new Vector2(extendedSeize * 0.5f, 0);

            UpdateDuplicateElement();
            _scrollCoroutine = StartCoroutine(ScrollCoroutine());
        }
        
        private void OnNoScroll()
        {
            // Stored in _scrollCoroutine so a later StopScroll also cancels this pending reset.
            _scrollCoroutine = StartCoroutine(OnNoScrollCoroutine());
        }

        private IEnumerator OnNoScrollCoroutine()
        {
            // The reset waits one frame before zeroing size and position and clearing the clone.
            yield return null;
            _textElementTransform.sizeDelta = new Vector2(0, 0);
            _textElementTransform.anchoredPosition = new Vector3(0, 0, 0);
            _duplicateElement.text = string.Empty;
        }

        private void CreateDuplicate()
        {
            // Instantiate clones the label's GameObject; parenting it under the label makes it
            // move with the label's anchoredPosition while scrolling.
            _duplicateElement = Instantiate(_textElement);
            _duplicateElementTransform = _duplicateElement.transform as RectTransform;
            _duplicateElementTransform.SetParent(_textElementTransform);
        }

        private void StopScroll()
        {
            StopScrollCoroutine();

            if (_duplicateElement != null)
            {
                _duplicateElement.text = string.Empty;
            }
        }

        private void StopScrollCoroutine()
        {
            if (_scrollCoroutine != null)
            {
                StopCoroutine(_scrollCoroutine);
                _scrollCoroutine = null;
            }
        }

        private IEnumerator ScrollCoroutine()
        {
            // One pass covers the label's full preferred width; with _scrollSpeed 100 and a
            // 300-wide text a pass lasts 3 seconds, preceded by a _delayBetweenScrolls pause.
            float width = _textElement.preferredWidth;
            var currentPosition = _textElementTransform.anchoredPosition;
            // Positions are offsets from the shifted start that ToggleScrolling set, so repeated
            // passes never drift.
            float startingPositionShift = currentPosition.x;
            float scrollPosition = 0;
            var overridedSettings = _overrideScrollingDirection ? _scrollingDirectionOverride : _currentSettings;

            yield return null;
            _duplicateElement.ForceMeshUpdate();

            // requiredDelay starts full so the text holds still before the first pass too, and it
            // is only refilled when a pass wraps.
            float requiredDelay = _delayBetweenScrolls;
            while (true)
            {
                if(scrollPosition >= width)
                {
                    requiredDelay = _delayBetweenScrolls;
                    scrollPosition = 0;
                }

                // ScrollCoefficient -1 moves left for LTR and +1 right for RTL; the settings were
                // captured when the coroutine started.
                currentPosition.x = startingPositionShift + (overridedSettings.ScrollCoefficient * scrollPosition);
                _textElementTransform.anchoredPosition = currentPosition;

                while(requiredDelay > 0f)
                {
                    requiredDelay -= Time.deltaTime;
                    yield return null;
                }

                // Scaling by deltaTime makes the speed units per second, independent of frame
                // rate.
                scrollPosition += _scrollSpeed * Time.deltaTime;
                yield return null;
            }
        }
    }
}
