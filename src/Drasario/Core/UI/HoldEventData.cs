/*
 * Event data that the hold callbacks in ExecuteDrasarioEvents require; its fields are public with
 * no checks, and the constructor only hands the EventSystem to BaseEventData.
 */
using UnityEngine.EventSystems;
using UnityEngine;

namespace Drasario.Core.UI {
    public class HoldEventData : BaseEventData {
        
        public GameObject holdBegin;

        public GameObject holdEnd;
        public float holdDuration;
        public float longHoldDuration;

        public HoldEventData(EventSystem eventSystem) : base(eventSystem) {
        }
        
    }    
}
