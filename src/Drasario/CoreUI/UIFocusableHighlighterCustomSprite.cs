/*
 * Supplies a serialized sprite for the highlighter while its object is selected; a null sprite
 * leaves the highlighter without one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class UIFocusableHighlighterCustomSprite : IUIAlternativeHighlighterSprite
    {
        [SerializeField]
        Sprite _sprite = default;

        public override Sprite GetSprite()
        {
            return _sprite;
        }
    }

}
