/*
 * Holds the enable flag and the rewind events for the keyboard module, with no input read.
 * TryUpdate reflects the flag. Reset tells subscribers that a rewind ended. This class never
 * raises the rewind-asked event, and Delete empties both events.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Common;
using System;
using UnityEngine.InputSystem;

namespace Drasario.Racing.Controller
{
    public class KeyboardRewindControlHandler : IRewindControlHandler
    {
        private DefaultKeyboardControllerModule _keyboardVehicleController;
        private bool _isRewindHandlerEnabled;
        /// <summary>
        /// Null while unsubscribed; the event accessors below manage these delegates.
        /// </summary>
        private Action _rewindAskedEvent;
        private Action _rewindEndedEvent;

        public bool IsRewindHandlerEnabled { get => _isRewindHandlerEnabled; set => _isRewindHandlerEnabled = value; }

        public event Action RewindAskedEvent
        {
            add
            {
                // Unsubscribing first makes a double subscription collapse into one, so the
                // handler fires once.
                _rewindAskedEvent -= value;
                _rewindAskedEvent += value;
            }
            remove
            {
                _rewindAskedEvent -= value;
            }
        }

        public event Action RewindEndedEvent
        {
            add
            {
                _rewindEndedEvent -= value;
                _rewindEndedEvent += value;
            }
            remove
            {
                _rewindEndedEvent -= value;
            }
        }

        public void Delete()
        {
            _keyboardVehicleController = null;
            // Dropping the delegates removes every listener, so later Resets notify no one.
            _rewindAskedEvent = null;
            _rewindEndedEvent = null;
        }

        public KeyboardRewindControlHandler(DefaultKeyboardControllerModule keyboardVehicleController)
        {
            _keyboardVehicleController = keyboardVehicleController;
        }

        public IControllerModule GetParentModule()
        {
            return _keyboardVehicleController;
        }

        public void Reset()
        {
            // The delegate is null without subscribers, so invocation is guarded.
            if (_rewindEndedEvent != null)
            {
                _rewindEndedEvent();
            }
        }

        public bool TryUpdate()
        {
            if (!IsRewindHandlerEnabled)
            {
                return false;
            }
            // True for every enabled update, with or without a key press.
            return true;
        }
    }
}
