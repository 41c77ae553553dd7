/*
 * Turns a boolean activation into show and hide events and fires them only on a change, so calling
 * RefreshActivation with the current state does nothing. The handler starts enabled, so a first
 * call with true fires nothing and a first call with false fires _onHide.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.UI
{
    [Serializable]
    public sealed class TopBarElementHandler
    {
        // =============================== Methods ===================================

        public void RefreshActivation(in bool enable)
        {
            if (!_isEnabled && enable)
            {
                _isEnabled = true;
                _onShow?.Invoke();
            }
            else if (_isEnabled && !enable)
            {
                _isEnabled = false;
                _onHide?.Invoke();
            }
        }

        // =============================== Fields ====================================

        [SerializeField]
        private UnityEvent _onShow = new UnityEvent();
        [SerializeField]
        private UnityEvent _onHide = new UnityEvent();

        private bool _isEnabled = true;
    }
}
