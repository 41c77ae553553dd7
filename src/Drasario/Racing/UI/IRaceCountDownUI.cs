/*
 * Abstract countdown display: subclasses report visibility, redraw from the remaining seconds, and
 * show or hide.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.Racing.UI
{
    public abstract class IRaceCountDownUI : MonoBehaviour, IToggleableUI
    {
        public abstract bool IsShown { get; }
        public abstract void Refresh(float remainingSeconds);
        public abstract void Show();
        public abstract void Hide();
    }
}
