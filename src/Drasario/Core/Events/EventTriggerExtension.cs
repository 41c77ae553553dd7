/*
 * Extensions that obtain an EventTrigger on a GameObject and add or remove callbacks per event
 * type without editing the triggers list by hand. AddEventListener reuses the first entry matching
 * the event type and creates one only when none exists, while RemoveEventListener only ever
 * modifies an existing entry and never deletes it.
 */
using System.Collections.Generic;
using Drasario.Core.Events;
using UnityEngine;
using UnityEngine.EventSystems;


namespace Drasario.Core.Events
{
    public static class EventTriggerExtension
    {
        //============================================================================================
        // Methods

        private static List<EventTrigger.Entry> GetTriggerList(EventTrigger trigger)
        {
            if (trigger == null) return null;

            return trigger.triggers;
        }

        private static void SetTriggerList(EventTrigger trigger, List<EventTrigger.Entry> triggerList)
        {
            if (trigger == null) return;

            trigger.triggers = triggerList;
        }

        //============================================================================================
        // Extensions

        public static EventTrigger GetEventTrigger(this GameObject gameObject, bool shouldBubbleEvents = false)
        {
            // An existing EventTrigger, including an EventTriggerBubbler since it derives from
            // EventTrigger, is returned as is, so shouldBubbleEvents only chooses which component
            // type is added when none is present.
            EventTrigger trigger = gameObject.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                if (shouldBubbleEvents)
                {
                    trigger = gameObject.AddComponent<EventTriggerBubbler>();
                }
                else
                {
                    trigger = gameObject.AddComponent<EventTrigger>();
                }
            }

            return trigger;
        }

        public static void AddEventListener(this EventTrigger trigger, EventTriggerType eventType, UnityEngine.Events.UnityAction<BaseEventData> callback)
        {
            if (trigger == null) return;

            List<EventTrigger.Entry> triggerEventList = GetTriggerList(trigger);

            // A null list is replaced by a new one; since nothing can be found in an empty list, a
            // new entry is then created and the list is assigned back to the trigger.
            if (triggerEventList == null)
            {
                triggerEventList = new List<EventTrigger.Entry>();
            }

            EventTrigger.Entry entryToAddTo = triggerEventList.Find((EventTrigger.Entry e) => { return e.eventID == eventType; });

            if (entryToAddTo == null)
            {
                entryToAddTo = new EventTrigger.Entry();
                entryToAddTo.eventID = eventType;
                entryToAddTo.callback = new EventTrigger.TriggerEvent();
                triggerEventList.Add(entryToAddTo);

                SetTriggerList(trigger, triggerEventList);
            }

            // With a null callback the event type is still registered with an empty entry, which
            // is how EventTriggerBubbler marks Cancel as used.
            if (callback != null)
            {
                entryToAddTo.callback.AddListener(callback);
            }
        }

        public static void RemoveEventListener(this EventTrigger trigger, EventTriggerType eventType, UnityEngine.Events.UnityAction<BaseEventData> callback)
        {
            List<EventTrigger.Entry> triggerEventList = GetTriggerList(trigger);

            // Returns without effect when there is no trigger, no list or no entry for the event
            // type; an entry is kept even after its last listener is removed.
            if (trigger == null || triggerEventList == null || triggerEventList.Count == 0)
                return;

            EventTrigger.Entry entryToAddTo = triggerEventList.Find((EventTrigger.Entry e) => { return e.eventID == eventType; });

            if (entryToAddTo != null)
            {
                entryToAddTo.callback.RemoveListener(callback);
            }
        }
    }
}
