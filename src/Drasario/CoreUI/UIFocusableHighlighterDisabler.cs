/*
 * Its CanActivate returns false, so its presence hides the highlighter on that highlightable
 * unless a subclass overrides it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI
{

    [DisallowMultipleComponent]
    public class UIFocusableHighlighterDisabler : MonoBehaviour
    {
        public virtual bool CanActivate()
        {
            return false;
        }
    }
}
