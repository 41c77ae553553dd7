/*
 * Extends Unity's EventTrigger so that, after running its own configured callbacks for an event,
 * it forwards that event up to its parent's hierarchy. A plain EventTrigger implements every event
 * handler interface, so the EventSystem delivers events to it and stops there, and ancestors
 * behind it never receive them. Each override here calls the base handler first, then asks
 * IsEventTypeUsed whether an entry exists for that event type, and only then re-dispatches with
 * ExecuteEvents.ExecuteHierarchy starting at the parent GameObject. Event types with no entry are
 * handled by the base class alone and are not forwarded.
 */
using UnityEngine;
using UnityEngine.EventSystems;


namespace Drasario.Core.Events
{
    public class EventTriggerBubbler : EventTrigger
    {
        /// <summary>
        /// Registers a Cancel entry through the AddEventListener extension with a null callback,
        /// which creates the entry without adding a listener; from then on IsEventTypeUsed(Cancel)
        /// is true, so cancel events bubble even if no Cancel callback is ever added.
        /// </summary>
        protected void Awake()
        {
            this.AddEventListener(EventTriggerType.Cancel, null);
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            base.OnBeginDrag(eventData);

            if (IsEventTypeUsed(EventTriggerType.BeginDrag))
            {
                // Clearing eligibleForClick before forwarding means the input module will not turn
                // the pointer release that ends this drag into a click, either here or on the
                // ancestor that now receives the drag.
                eventData.eligibleForClick = false;
                // ExecuteHierarchy starts at the parent itself and walks upward, running the
                // handler on the first object that implements IBeginDragHandler; every other
                // override forwards the same way with its matching handler.
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.beginDragHandler);
            }
        }

        public override void OnCancel(BaseEventData eventData)
        {
            base.OnCancel(eventData);

            // Because Awake adds a Cancel entry, this check passes unless that entry is later
            // taken out of triggers.
            if (IsEventTypeUsed(EventTriggerType.Cancel))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.cancelHandler);
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);

            if (IsEventTypeUsed(EventTriggerType.Deselect))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.deselectHandler);
            }
        }

        public override void OnDrag(PointerEventData eventData)
        {
            base.OnDrag(eventData);

            if (IsEventTypeUsed(EventTriggerType.Drag))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.dragHandler);
            }
        }

        public override void OnDrop(PointerEventData eventData)
        {
            base.OnDrop(eventData);

            if (IsEventTypeUsed(EventTriggerType.Drop))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.dropHandler);
            }
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            base.OnEndDrag(eventData);

            if (IsEventTypeUsed(EventTriggerType.EndDrag))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.endDragHandler);
            }
        }

        public override void OnInitializePotentialDrag(PointerEventData eventData)
        {
            base.OnInitializePotentialDrag(eventData);

            if (IsEventTypeUsed(EventTriggerType.InitializePotentialDrag))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.initializePotentialDrag);
            }
        }

        public override void OnMove(AxisEventData eventData)
        {
            base.OnMove(eventData);

            if (IsEventTypeUsed(EventTriggerType.Move))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.moveHandler);
            }
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            base.OnPointerClick(eventData);

            if (IsEventTypeUsed(EventTriggerType.PointerClick))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerClickHandler);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            if (IsEventTypeUsed(EventTriggerType.PointerDown))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerDownHandler);
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            base.OnPointerEnter(eventData);

            if (IsEventTypeUsed(EventTriggerType.PointerEnter))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerEnterHandler);
            }
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);

            if (IsEventTypeUsed(EventTriggerType.PointerExit))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerExitHandler);
            }
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);

            if (IsEventTypeUsed(EventTriggerType.PointerUp))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerUpHandler);
            }
        }

        public override void OnScroll(PointerEventData eventData)
        {
            base.OnScroll(eventData);

            if (IsEventTypeUsed(EventTriggerType.Scroll))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.scrollHandler);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);

            if (IsEventTypeUsed(EventTriggerType.Select))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.selectHandler);
            }
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            base.OnSubmit(eventData);

            if (IsEventTypeUsed(EventTriggerType.Submit))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.submitHandler);
            }
        }

        public override void OnUpdateSelected(BaseEventData eventData)
        {
            base.OnUpdateSelected(eventData);

            if (IsEventTypeUsed(EventTriggerType.UpdateSelected))
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.updateSelectedHandler);
            }
        }

        /// <summary>
        /// Scans triggers linearly and returns true as soon as any entry has the given eventID,
        /// whether or not that entry still has listeners; removing the last listener with
        /// RemoveEventListener therefore does not stop the event from bubbling.
        /// </summary>
        private bool IsEventTypeUsed(EventTriggerType eventType)
        {
            foreach (Entry entry in triggers)
            {
                if (entry.eventID == eventType)
                    return true;
            }
            return false;
        }
    }
}
