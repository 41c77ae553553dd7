/*
 * Raises PointerDownListen with its own GameObject whenever the EventSystem reports a pointer
 * press on it; a handler added twice is still invoked only once.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI
{
    public sealed class PointerDownListener : MonoBehaviour, IPointerDownHandler
    {
        private Action<GameObject> _pointerDownListenEvent;

        public event Action<GameObject> PointerDownListen
        {
            add
            { 
                _pointerDownListenEvent -= value;
                _pointerDownListenEvent += value;
            }
            
            remove
            {
                _pointerDownListenEvent -= value;
            }
        }
        
        public void OnPointerDown(PointerEventData eventData)
        {
            _pointerDownListenEvent?.Invoke(gameObject);
        }

        #region Clear/Cache Methods
        
        private void OnDestroy()
        {
            // Dropping the delegate releases the subscribers' references once this object is
            // destroyed.
            _pointerDownListenEvent = null;
        }
        
        #endregion
    }
}
