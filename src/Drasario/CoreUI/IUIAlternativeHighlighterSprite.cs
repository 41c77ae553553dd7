/*
 * Abstract component whose GetSprite replaces the highlighter's default sprite while its object is
 * selected.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.CoreUI
{

    [DisallowMultipleComponent]
    public abstract class IUIAlternativeHighlighterSprite : MonoBehaviour
    {
        public abstract Sprite GetSprite();
    }

}
