/*
 * Routes rewind requests from a list of handlers to two callbacks that the owner supplies.
 * SetupEventListeners stores the started and ended callbacks and subscribes them to each
 * registered handler's events. CleanupEventListeners unsubscribes them and clears the stored
 * references. A handler added later is hooked to whatever callbacks are stored at that moment.
 * Each input update polls the handlers in list order until one reports that it handled the rewind.
 */
using System;
using System.Collections.Generic;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
    public class VehicleRewindController : IBaseVehicleActionController
    {
        /// <summary>
        /// Holds the callbacks that are attached to and detached from the handlers' events. Event
        /// removal matches by delegate, so the stored values must stay the same between subscribing
        /// and unsubscribing.
        /// </summary>
        private System.Action _rewindStarted;
        private System.Action _rewindEnded;

        private List<IRewindControlHandler> _rewindControlHandlers = new();
        
        public override void Delete()
        {
            if (_rewindControlHandlers != null)
            {
                _rewindControlHandlers.Clear();
                _rewindControlHandlers = null;
            }
            
            _rewindStarted = null;
            _rewindEnded = null;
            
            base.Delete();
        }

        public void SetupEventListeners(Action rewindStarted, Action rewindEnded)
        {
            _rewindStarted = rewindStarted;
            _rewindEnded = rewindEnded;
            AddHandlersListeners();
        }

        public void CleanupEventListeners()
        {
            RemoveHandlersListeners();
            _rewindStarted = null;
            _rewindEnded = null;
        }

        /// <summary>
        /// A handler already in the list is rejected with false. On success the handler is enabled
        /// and hooked to the currently stored callbacks before it is appended.
        /// </summary>
        public bool TryAddRewindActionControlHandler(IRewindControlHandler handler)
        {
            if (!_rewindControlHandlers.Contains(handler))
            {
                handler.IsRewindHandlerEnabled = true;
                handler.RewindAskedEvent += _rewindStarted;
                handler.RewindEndedEvent += _rewindEnded;
                _rewindControlHandlers.Add(handler);
                return true;
            }
            
            return false;
        }

        public bool TryRemoveRewindActionControlHandler(IRewindControlHandler handler)
        {
            if (_rewindControlHandlers.Remove(handler))
            {
                handler.IsRewindHandlerEnabled = false;
                handler.RewindAskedEvent -= _rewindStarted;
                handler.RewindEndedEvent -= _rewindEnded;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Handlers are polled in registration order, and the first whose TryUpdate returns true
        /// ends the pass. When IsActionEnabled is false, no handler is polled at all.
        /// </summary>
        protected override void UpdateVehicleInput(VehicleInputController inputController)
        {
            for (int i = 0; i < _rewindControlHandlers.Count; i++)
            {
                if (IsActionEnabled && _rewindControlHandlers[i].TryUpdate())
                {
                    break;
                }
            }
        }

        public void AddHandlersListeners()
        {
            foreach (IRewindControlHandler controlHandler in _rewindControlHandlers)
            {
                controlHandler.RewindAskedEvent += _rewindStarted;
                controlHandler.RewindEndedEvent += _rewindEnded;
            }
        }
        
        public void RemoveHandlersListeners()
        {
            foreach (IRewindControlHandler controlHandler in _rewindControlHandlers)
            {
                controlHandler.RewindAskedEvent -= _rewindStarted;
                controlHandler.RewindEndedEvent -= _rewindEnded;
            }
        }

        /// <summary>
        /// Both preventer overrides are empty, so this controller disables no vehicle input
        /// channel.
        /// </summary>
        protected override void AddVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
        }

        protected override void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
        }
    }
}
