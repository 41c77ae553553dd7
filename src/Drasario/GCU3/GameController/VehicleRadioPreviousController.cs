/*
 * Turns "previous radio" requests from registered control handlers into the switch request on a
 * GCU3 vehicle input controller's RadioPrevious control. Adding a handler enables it, and removing
 * one disables it. Each input update polls the handlers in the order they were added. The first
 * handler to update while RadioPrevious exists and is not disabled supplies
 * IsPreviousRadioRequested, and polling stops. Delete deletes all handlers and nulls the list.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.InputController;
using Drasario.Racing.Controller;
using Drasario.Vehicle;

namespace Drasario.GCU3.GameController
{
    public sealed class VehicleRadioPreviousController : IBaseVehicleActionController
    {
        /// <summary>
        /// Set to null by Delete; each method checks for null before using it.
        /// </summary>
        private List<IRadioPreviousControlHandler> _controlHandlers;
        
        public VehicleRadioPreviousController()
        {
            _controlHandlers = new List<IRadioPreviousControlHandler>();
        }
        
        public override void Delete()
        {
            if (_controlHandlers != null)
            {
                foreach (var controlHandler in _controlHandlers)
                {
                    controlHandler.Delete();
                }
                _controlHandlers.Clear();
                _controlHandlers = null;
            }
            
            base.Delete();
        }
        
        /// <summary>
        /// Returns false when the handler is already registered or the controller was deleted. In
        /// that case the handler's enabled flag stays as it was.
        /// </summary>
        public bool TryAddControlHandler(IRadioPreviousControlHandler handler)
        {
            if (_controlHandlers != null && !_controlHandlers.Contains(handler))
            {
                handler.IsControlHandlerEnabled = true;
                _controlHandlers.Add(handler);
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Only a handler that Remove found and removed is disabled.
        /// </summary>
        public bool TryRemoveControlHandler(IRadioPreviousControlHandler handler)
        {
            if (_controlHandlers != null && _controlHandlers.Remove(handler))
            {
                handler.IsControlHandlerEnabled = false;
                return true;
            }
            
            return false;
        }

        protected override void UpdateVehicleInput(VehicleInputController vehicleInputController)
        {
            if (_controlHandlers == null) return;

            // Handlers are tried in insertion order, and the break means the first one that writes
            // the request wins for this update. A handler that updates while the control is
            // disabled, or when the input controller is not the GCU3 type, lets the next handler
            // be tried.
            foreach (var controlHandler in _controlHandlers)
            {
                if (controlHandler.TryUpdate())
                {
                    if (vehicleInputController is GCU3VehicleInputController gcu3VehicleInputController)
                    {
                        if (gcu3VehicleInputController.RadioPrevious != null && !gcu3VehicleInputController.RadioPrevious.IsControlDisabled)
                        {
                            gcu3VehicleInputController.RadioPrevious.SwitchResquested = controlHandler.IsPreviousRadioRequested;
                            break;
                        }
                    }
                }
            }
        }

        protected override void AddVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
            if (vehicleInputController is GCU3VehicleInputController gcu3VehicleInputController)
            {
                // The same negated IsActionEnabled value is written here and on removal, so the
                // control's disabled state always mirrors the action flag.
                gcu3VehicleInputController.RadioPrevious.IsControlDisabled = !IsActionEnabled;
            }
        }

        protected override void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
            if (vehicleInputController is GCU3VehicleInputController gcu3VehicleInputController)
            {
                gcu3VehicleInputController.RadioPrevious.IsControlDisabled = !IsActionEnabled;
            }
        }
    }
}
