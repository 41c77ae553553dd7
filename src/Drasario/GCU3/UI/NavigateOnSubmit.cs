/*
 * Runs the base class's directional navigation when a submit event reaches this Selectable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [RequireComponent(typeof(Selectable))]
    public class NavigateOnSubmit : NavigateOnEventHandler, ISubmitHandler
    {
        void ISubmitHandler.OnSubmit(BaseEventData eventData)
        {
            TryNavigate(eventData);
        }
    }
}
