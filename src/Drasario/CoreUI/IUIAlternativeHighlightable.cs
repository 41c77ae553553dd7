/*
 * Abstract component whose GetHighlightable gives the RectTransform that
 * SelectableHighlighterManager frames instead of the focused object itself.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    [DisallowMultipleComponent]
    public abstract class IUIAlternativeHighlightable : MonoBehaviour
    {
        public abstract RectTransform GetHighlightable();
    }
}
