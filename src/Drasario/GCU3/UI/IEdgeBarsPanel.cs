/*
 * Base MonoBehaviour for edge bar panels that tells listeners when a panel gains or loses visible
 * content, through ElementActivationChanged with the panel and a flag. Subclasses call
 * NotifyElementActivation, and OnDestroy drops every listener.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class IEdgeBarsPanel : MonoBehaviour, ICanvasActivationElement
    {
        // =============================== ICanvasActivationElement ==================

        public event Action<ICanvasActivationElement, bool> ElementActivationChanged
        {
            // Removing before adding keeps each handler registered at most once, so subscribing
            // twice does not deliver each notification twice.
            add
            {
                _elementActivationChangedEvent -= value;
                _elementActivationChangedEvent += value;
            }
            remove
            {
                _elementActivationChangedEvent -= value;
            }
        }

        // =============================== Methods ===================================

        protected void NotifyElementActivation(bool activated)
        {
            _elementActivationChangedEvent?.Invoke(this, activated);
        }

        /// <summary>
        /// An override must call base so the listeners are released.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _elementActivationChangedEvent = null;
        }

        // =============================== Fields ====================================

        private Action<ICanvasActivationElement, bool> _elementActivationChangedEvent;
    }
}
