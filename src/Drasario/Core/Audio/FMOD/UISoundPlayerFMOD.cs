/*
 * Connects a UI object's EventTrigger events to UI sounds. At Awake, each distinct trigger type in
 * the parameter list gets one listener, which plays the sound action of the first parameter with
 * that type through UISoundManagerFMOD. Listeners are added only once, so later edits to the list
 * are not picked up.
 */
using Drasario.Core.Events;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Debug = Drasario.Common.Logger;

namespace Drasario.Core.Audio.FMOD
{
    public class UISoundPlayerFMOD : MonoBehaviour
    {
        public List<UISoundPlayerParameter> Parameters => _parameters;
        public UISoundAction CustomSoundAction => _customSoundAction;

        [SerializeField]
        private List<UISoundPlayerParameter> _parameters = new List<UISoundPlayerParameter>();
        [SerializeField]
        private UISoundAction _customSoundAction = UISoundAction.None;

        /// <summary>
        /// Returns the UISoundPlayer component on the given object, or null if it has none.
        /// </summary>
        public static UISoundPlayer GetUISoundPlayer(GameObject gameObject)
        {
            return gameObject.GetComponent<UISoundPlayer>();
        }

        private void OnUnityEventTriggered(EventTriggerType eventType, UISoundAction soundAction)
        {
            // Without the manager, the sound is skipped with a warning.
            if (!UISoundManagerFMOD.HasInstance)
            {
                Debug.LogWarning(GetType().Name, "Sound manager not found, Abort!");
                return;
            }

            UISoundManagerFMOD.Instance.PlayUIAction(soundAction);
        }

        protected virtual void Awake()
        {
            ConnectPlayerToUnityEvents();
        }

        private void ConnectPlayerToUnityEvents()
        {
            // A set, so two parameters with the same trigger type give only one listener.
            HashSet<EventTriggerType> eventTriggerTypes = new HashSet<EventTriggerType>();

            for (int i = 0; i < _parameters.Count; ++i)
            {
                eventTriggerTypes.Add(_parameters[i].UnityEventType);
            }

            if (eventTriggerTypes.Count > 0)
            {
                // We have to connect extended event to any available event trigger
                ConnectEventTrigger(new List<EventTriggerType>(eventTriggerTypes));
            }
        }

        private void ConnectEventTrigger(List<EventTriggerType> eventTriggerTypes)
        {
            var eventTrigger = gameObject.GetEventTrigger(true);
            for (int i = 0; i < eventTriggerTypes.Count; ++i)
            {
                var eventType = eventTriggerTypes[i];
                // Resolved here once per type and captured by the listener below.
                var soundAction = GetSoundActionFromUnityEvent(eventType);

                // eventType and soundAction are declared inside the loop, so each lambda keeps its
                // own values.
                eventTrigger.AddEventListener(eventType, (data) =>
                {
                    OnUnityEventTriggered(eventType, soundAction);
                });
            }
        }

        private UISoundAction GetSoundActionFromUnityEvent(EventTriggerType eventType)
        {
            var parameter = _parameters.Find(item => item.UnityEventType == eventType);
            
            if (parameter != null)
            {
                return parameter.SoundAction;
            }
            // Fallback for a type with no parameter; ConnectEventTrigger passes only types taken
            // from _parameters, so its calls never reach this line.
            return UISoundAction.ActionValid;
        }
    }

}
