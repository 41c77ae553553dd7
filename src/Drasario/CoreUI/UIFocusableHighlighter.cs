/*
 * Highlighter component that exposes its Image and RectTransform to SelectableHighlighterManager
 * and picks the image's sprite for each selected object. An IUIAlternativeHighlighterSprite on the
 * object supplies the sprite; otherwise the default is used.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class UIFocusableHighlighter : MonoBehaviour
    {
        [SerializeField]
        private Image _image;

        [SerializeField]
        private RectTransform _rectTransform;

        [SerializeField]
        private Sprite _defaultSprite;

        public Image Image
        {
            get
            {
                return _image;
            }
        }

        public RectTransform RectTransform
        {
            get
            {
                return _rectTransform;
            }
        }

        protected Sprite DefaultSprite { get => _defaultSprite; }

        public void UpdateSprite(GameObject selectable)
        {
            Sprite target = GetSpriteToSuse(selectable);
            // The sprite and enabled flag are assigned only when they differ; the image always
            // ends up enabled, even when a provider returns a null sprite.
            if (target != _image.sprite)
            {
                _image.sprite = target;
            }

            if (!_image.enabled)
            {
                _image.enabled = true;
            }
        }

        private Sprite GetSpriteToSuse(GameObject selectable)
        {
            if (selectable == null)
            {
                return _defaultSprite;
            }

            // The provider is looked up on the selected object itself.
            var visualFeedbackProvider = selectable.gameObject.GetComponentNoAlloc<IUIAlternativeHighlighterSprite>();
            if (visualFeedbackProvider != null)
            {
                return visualFeedbackProvider.GetSprite();
            }

            return _defaultSprite;
        }
    }
}
