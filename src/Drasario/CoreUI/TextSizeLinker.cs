/*
 * Keeps a set of TextMeshPro texts at one shared font size, the smallest among them, by turning
 * off their auto-sizing. It also runs in the editor. When the language changes, RelinkCoroutine
 * re-enables auto-sizing, waits one frame for TextMeshPro to recompute sizes for the new strings,
 * then links again. A change arriving while the object is inactive is deferred to OnEnable through
 * _needRelink.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.Core.Localization;
using TMPro;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    [ExecuteInEditMode]
    public class TextSizeLinker : MonoBehaviour
    {
        [SerializeField]
        private List<TextMeshProUGUI> _linkedTexts;

        private bool _needRelink = false;

        protected void Start()
        {
            if (LanguageManager.Instance != null)
            {
                LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;
            }

            LinkSizes();
        }

        protected void OnDestroy()
        {
            if (LanguageManager.HasInstance)
            {
                LanguageManager.Instance.LanguageChangedEvent -= OnLanguageChanged;
            }
        }

        protected void OnEnable()
        {
            if (_needRelink)
            {
                _needRelink = false;
                StartCoroutine(RelinkCoroutine());
            }

            // Only warns about null entries. They are skipped everywhere else.
            foreach (var text in _linkedTexts)
            {
                if (text == null)
                {
                    Logger.LogWarning(GetType().Name, "Found text size linker without texts to link " + transform.parent.name + " > " + transform.name);
                }
            }
        }

        private void LinkSizes()
        {
            // Linking needs at least two entries. Null entries still count toward this check.
            if (_linkedTexts == null || _linkedTexts.Count <= 1)
            {
                Logger.LogWarning(GetType().Name, "Found text size linker without texts to link " + transform.parent.name + " > " + transform.name);
                return;
            }

            // Example with sizes 24, 18 and 30. The minimum is 18, so every non-null text gets
            // auto-sizing off and size 18. If all sizes are already equal, nothing changes and
            // auto-sizing stays as it was.
            var minSize = FindMinSize(_linkedTexts);

            bool needResize = _linkedTexts.Any((x) => x != null && minSize < x.fontSize);

            if (needResize)
            {
                foreach (var text in _linkedTexts)
                {
                    if (text != null)
                    {
                        text.enableAutoSizing = false;
                        text.fontSize = minSize;
                    }
                }
            }
        }

        /// <summary>
        /// Re-enabling auto-sizing lets each text find its own best size again before the next
        /// link.
        /// </summary>
        private void UnlinkSizes()
        {
            foreach (var text in _linkedTexts)
            {
                if (text != null)
                {
                    text.enableAutoSizing = true;
                }
            }
        }

        private void OnLanguageChanged(string languageCode)
        {
            if (!gameObject.activeInHierarchy)
            {
                // We will link size on next OnEnable.
                // Otherwise, we can't start a Coroutine.
                _needRelink = true;
                return;
            }

            StartCoroutine(RelinkCoroutine());
        }

        private IEnumerator RelinkCoroutine()
        {
            // Unlink so we can recompute autosize on new texts.
            UnlinkSizes();

            // WaitForEndOfFrame to let Tiem to recompute TextSizes
            yield return new WaitForEndOfFrame();

            LinkSizes();
        }

        /// <summary>
        /// Returns float.MaxValue when every entry is null. LinkSizes then finds nothing to resize.
        /// </summary>
        private static float FindMinSize(List<TextMeshProUGUI> texts)
        {
            float minSize = float.MaxValue;
            foreach (var text in texts)
            {
                if (text != null)
                {
                    minSize = Mathf.Min(text.fontSize, minSize);
                }
            }

            return minSize;
        }
    }
}
