/*
 * Runs the base class's directional navigation when a cancel event reaches this Selectable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [RequireComponent(typeof(Selectable))]
    public class NavigateOnCancel : NavigateOnEventHandler, ICancelHandler
    {
        void ICancelHandler.OnCancel(BaseEventData eventData)
        {
            TryNavigate(eventData);
        }
    }
}
