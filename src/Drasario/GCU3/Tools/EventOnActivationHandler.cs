/*
 * Serializable helper that turns a boolean into one of two inspector events, optionally only when
 * the state changes.
 */
using Drasario.GCU3.Tools;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Tools
{
    [Serializable]
    public sealed class EventOnActivationHandler
    {
        #region Fields

        [SerializeField]
        private UnityEvent _onActivated = new UnityEvent();

        [SerializeField]
        private UnityEvent _onNotActivated = new UnityEvent();

        [SerializeField]
        private bool _triggerOnlyIfDifferent = true;

        /// <summary>
        /// Null until the first call, so the first Activate always fires the matching event.
        /// </summary>
        private bool? _isEnabled;

        #endregion

        #region Methods

        public void Activate(in bool enable)
        {
            if (enable)
            {
                // With filtering on, calling Activate(true) twice fires _onActivated once; with it
                // off, every call fires.
                if (_triggerOnlyIfDifferent && _isEnabled.HasValue && _isEnabled.Value)
                    return;

                _isEnabled = true;
                _onActivated?.Invoke();
                return;
            }

            if (!enable)
            {
                if (_triggerOnlyIfDifferent && _isEnabled.HasValue && !_isEnabled.Value)
                    return;

                _isEnabled = false;
                _onNotActivated?.Invoke();
            }
        }

        #endregion
    }
}
