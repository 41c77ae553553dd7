/*
 * Lets a derived event handler move selection from the serialized Selectable to its neighbour in
 * one configured direction, using that Selectable's own navigation lookup.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [RequireComponent(typeof(Selectable))]
    public abstract class NavigateOnEventHandler : UIBehaviour
    {
        [Tooltip("If a selectable could be found on navigation, set the event as used (preventing it from being used by subsequent controls)")]
        [SerializeField] private bool _useEventOnNavigation = true;
        [Tooltip("Direction in which it should trigger a navigation")]
        [SerializeField] private MoveDirection _moveDirection = MoveDirection.Down;
        [SerializeField] private Selectable _selectable;

        /// <summary>
        /// Returns true only when a neighbour is found and the event is marked used; with
        /// _useEventOnNavigation off, selection still moves but false is returned.
        /// MoveDirection.None, or a Selectable whose navigation finds nothing in that direction,
        /// leaves selection unchanged.
        /// </summary>
        protected bool TryNavigate(BaseEventData eventData)
        {
            Selectable selectable = null;

            switch (_moveDirection)
            {
                case MoveDirection.Right:
                    selectable = _selectable.FindSelectableOnRight();
                    break;
                case MoveDirection.Left:
                    selectable = _selectable.FindSelectableOnLeft();
                    break;
                case MoveDirection.Up:
                    selectable = _selectable.FindSelectableOnUp();
                    break;
                case MoveDirection.Down:
                    selectable = _selectable.FindSelectableOnDown();
                    break;
            }

            if (selectable != null)
            {
                // Setting selectedObject hands the new selection to the event system that raised
                // the event.
                eventData.selectedObject = selectable.gameObject;

                if (_useEventOnNavigation)
                {
                    eventData.Use();
                    return true;
                }
            }

            return false;
        }
    }
}
