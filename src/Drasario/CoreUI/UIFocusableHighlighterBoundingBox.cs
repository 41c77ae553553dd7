/*
 * An alternative highlightable that makes the highlighter frame a serialized RectTransform; if
 * that is unassigned, the focused object is framed instead.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class UIFocusableHighlighterBoundingBox : IUIAlternativeHighlightable
    {
        [SerializeField]
        private RectTransform _boundingBox = default;

        public override RectTransform GetHighlightable()
        {
            return _boundingBox;
        }
    }
}
