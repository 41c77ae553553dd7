/*
 * Keeps siren and horn handlers and exposes horn and siren toggle events, which the Fire methods
 * raise. The event accessors remove a delegate before adding it, so any one delegate is subscribed
 * at most once. The handlers are not wired to these events here. Each update polls the handlers in
 * registration order until one reports that it handled input.
 */
using System;
using System.Collections.Generic;
using Drasario.Vehicle;

namespace Drasario.Racing.Controller
{
    public class VehicleSirenHornController : IBaseVehicleActionController
    {
        private System.Action<bool> _hornEnabledEvent;
        private System.Action<bool> _sirenEnabledEvent;
        
        private List<ISirenHornControlHandler> _sirenHornControlHandlers = new();
        
        public event Action<bool> HornEnabledEvent
        {
            // Removing first makes adding the same delegate repeatedly idempotent. A delegate
            // added twice stays in the invocation list once, so it runs once per
            // FireHornEnabledEvent.
            add
            {
                _hornEnabledEvent -= value;
                _hornEnabledEvent += value;
            }
            remove => _hornEnabledEvent -= value;
        }
        public event Action<bool> SirenEnabledEvent
        {
            add
            {
                _sirenEnabledEvent -= value;
                _sirenEnabledEvent += value;
            }
            remove
            {
                _sirenEnabledEvent -= value;
            }
        }

        public override void Delete()
        {
            if (_sirenHornControlHandlers != null)
            {
                _sirenHornControlHandlers.Clear();
                _sirenHornControlHandlers = null;
            }

            _hornEnabledEvent = null;
            _sirenEnabledEvent = null;
            
            base.Delete();
        }

        /// <summary>
        /// Passes enable to each horn subscriber. With no subscribers, the null-conditional call
        /// does nothing.
        /// </summary>
        public void FireHornEnabledEvent(bool enable)
        {
            _hornEnabledEvent?.Invoke(enable);
        }

        public void FireSirenEnabledEvent(bool enable)
        {
            _sirenEnabledEvent?.Invoke(enable);
        }

        public bool TryAddSirenHornActionsControlHandler(ISirenHornControlHandler handler)
        {
            if (!_sirenHornControlHandlers.Contains(handler))
            {
                handler.IsSirenHornActionsHandlerEnabled = true;
                _sirenHornControlHandlers.Add(handler);
                return true;
            }
            
            return false;
        }

        public bool TryRemoveSirenHornActionsControlHandler(ISirenHornControlHandler handler)
        {
            if (_sirenHornControlHandlers.Remove(handler))
            {
                handler.IsSirenHornActionsHandlerEnabled = false;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// The first handler whose TryUpdateSirenHorn returns true stops the loop, so
        /// earlier-registered handlers take priority. Nothing is polled while IsActionEnabled is
        /// false.
        /// </summary>
        protected override void UpdateVehicleInput(VehicleInputController inputController)
        {
            for (int i = 0; i < _sirenHornControlHandlers.Count; i++)
            {
                if (IsActionEnabled && _sirenHornControlHandlers[i].TryUpdateSirenHorn())
                {
                    break;
                }
            }
        }

        protected override void AddVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
        }

        protected override void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
        }
    }
}
