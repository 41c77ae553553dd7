/*
 * Lets a component choose the first selectable that IMenu tries before its default.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.UI
{
    public abstract class ISelectableHandler : MonoBehaviour
    {
        public abstract Selectable GetFirstSelectable();
    }
}
