/*
 * Passes cockpit camera input from registered control handlers to a GCU3 vehicle input controller.
 * TryAddControlHandler enables a handler and TryRemoveControlHandler disables it. On each input
 * update the handlers are polled in registration order. The first handler that reports an update,
 * while the cockpit camera control exists and is not disabled, supplies the camera position and is
 * recorded as its handler. Delete deletes every handler and leaves the controller inert.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.InputController;
using Drasario.Racing.Controller;
using Drasario.Vehicle;

namespace Drasario.GCU3.GameController
{
    public sealed class VehicleCockpitCameraController : IBaseVehicleActionController
    {
        /// <summary>
        /// Delete sets this to null, and every method checks for that first, so null marks a
        /// deleted controller.
        /// </summary>
        private List<ICockpitCameraControlHandler> _controlHandlers;
        
        public VehicleCockpitCameraController()
        {
            _controlHandlers = new List<ICockpitCameraControlHandler>();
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
        /// Returns false after Delete or for a handler already in the list, and then leaves that
        /// handler's enabled flag unchanged.
        /// </summary>
        public bool TryAddControlHandler(ICockpitCameraControlHandler handler)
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
        /// Only a handler that was really in the list gets disabled; a failed removal changes
        /// nothing and returns false.
        /// </summary>
        public bool TryRemoveControlHandler(ICockpitCameraControlHandler handler)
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
            
            // The break stops polling, so handlers after the winner get no TryUpdate call that
            // frame. A handler that updates while the control is disabled, or when the input
            // controller is not the GCU3 type, does not stop the loop.
            foreach (var controlHandler in _controlHandlers)
            {
                if (controlHandler.TryUpdate())
                {
                    if (vehicleInputController is GCU3VehicleInputController gcu3VehicleInputController)
                    {
                        if (gcu3VehicleInputController.CockpitCamera != null && !gcu3VehicleInputController.CockpitCamera.IsControlDisabled)
                        {
                            gcu3VehicleInputController.CockpitCamera.Position = controlHandler.InputValue;
                            gcu3VehicleInputController.CockpitCamera.Handler = controlHandler;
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
                // This method and RemoveVehicleInputPreventer both write the negation of the
                // inherited IsActionEnabled, so the disabled state follows that flag as it stands
                // at the time of the call.
                gcu3VehicleInputController.CockpitCamera.IsControlDisabled = !IsActionEnabled;
            }
        }
        
        protected override void RemoveVehicleInputPreventer(VehicleInputController vehicleInputController)
        {
            if (vehicleInputController is GCU3VehicleInputController gcu3VehicleInputController)
            {
                gcu3VehicleInputController.CockpitCamera.IsControlDisabled = !IsActionEnabled;
            }
        }
    }
}
