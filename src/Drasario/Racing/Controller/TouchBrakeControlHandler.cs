/*
 * Derives brake and handbrake positions for a touch controller from pedal state held by the touch
 * module, not from input actions. Each enabled TryUpdate sets the brake to the brake pedal's
 * pressure while that pedal has a UID and the handbrake was off on the previous update. It sets
 * the handbrake to 1 while the handbrake control has a UID, and asks the module to show or hide
 * each control based on the result. Committed-position callbacks are forwarded to the module.
 * Delete only clears the module reference.
 */
using Drasario.Common;
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Class for a standard Touch braking Handler.
    /// </summary>
    public class TouchBrakeControlHandler : IBrakeControlHandler
    {
        /// <summary>
        /// Source of pedal UIDs and pressure and target of show requests and forwarded commits.
        /// Delete sets it to null.
        /// </summary>
        private TouchVehicleControllerModule _touchControllerModule;
        private bool _isBrakeHandlerEnabled;
        private float _brakePedalPosition;
        private float _handBrakePosition;

        #region Gets / Sets

        public bool IsBrakeHandlerEnabled
        {
            get => _isBrakeHandlerEnabled;
            // When false, TryUpdate returns false and makes no show requests.
            set => _isBrakeHandlerEnabled = value;
        }

        public float BrakePedalPosition => _brakePedalPosition;

        public float HandbrakePosition => _handBrakePosition;

        #endregion


        public void Delete()
        {
            _touchControllerModule = null;
        }

        public TouchBrakeControlHandler(TouchVehicleControllerModule touchControllerModule)
        {
            _touchControllerModule = touchControllerModule;
        }
        
        // Parent
        //================================

        public IControllerModule GetParentModule()
        {
            return _touchControllerModule;
        }

        public void OnBrakingPedalPositionCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            // Forwarded so the module can react to whichever handler committed the position.
            _touchControllerModule.OnBrakingPedalPositionCommitted(committedHandler, isBrakingControlEnabled);
        }

        public void OnHandbrakeCommitted(IBrakeControlHandler committedHandler, bool isBrakingControlEnabled)
        {
            _touchControllerModule.OnHandbrakeCommitted(committedHandler, isBrakingControlEnabled);
        }

        public void Reset()
        {
            _brakePedalPosition = 0;
            _handBrakePosition = 0;
        }

        public bool TryUpdate()
        {
            if (!IsBrakeHandlerEnabled)
            {
                return false;
            }
            
            // Touch controller gets input from a single brakepedal UI. We have to fill manually the BrakingPedalPosition and the _handbrakePosition.
            if (_touchControllerModule.GetPedalUID(TouchVehicleControllerModule.Control.Brake) > -1 && _handBrakePosition == 0)
            {
                // _handBrakePosition still holds the previous update's value here. If the
                // handbrake becomes held on update n, the brake is forced to 0 from update n+1 for
                // as long as it stays held.
                _brakePedalPosition = _touchControllerModule.GetPressure(TouchVehicleControllerModule.Control.Brake);
            }
            else
            {
                _brakePedalPosition = 0;
            }
            // Asks for the brake control to be shown only while its processed position is
            // non-zero, so a zero pressure also hides it.
            _touchControllerModule.RequestControlShown(TouchVehicleControllerModule.Control.Brake, _brakePedalPosition != 0);

            if (_touchControllerModule.GetPedalUID(TouchVehicleControllerModule.Control.Handbrake) > -1)
            {
                // The handbrake is all-or-nothing: 1 whenever its control has a UID, with no
                // pressure read.
                _handBrakePosition = 1;
            }
            else
            {
                _handBrakePosition = 0;
            }

            // Shown while the handbrake is engaged, hidden otherwise.
            _touchControllerModule.RequestControlShown(TouchVehicleControllerModule.Control.Handbrake, _handBrakePosition != 0);

            // True when either position is non-zero after this update.
            return _brakePedalPosition != 0 || _handBrakePosition != 0;
        }
        
        /// <summary>
        /// Reads the value stored by the last TryUpdate and does not query the module.
        /// </summary>
        public bool IsHandbraking()
        {
            return _handBrakePosition != 0;
        }

        /// <summary>
        /// Ignores the handbrake lockout, so it can be non-zero while BrakePedalPosition is 0.
        /// </summary>
        public float RetrieveBrakePedalRawValue()
        {
            if (_touchControllerModule.GetPedalUID(TouchVehicleControllerModule.Control.Brake) > -1)
            {
                return _touchControllerModule.GetPressure(TouchVehicleControllerModule.Control.Brake);
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 or 0 from the current UID, without the stored state.
        /// </summary>
        public float RetrieveHandBrakeRawValue()
        {
            if (_touchControllerModule.GetPedalUID(TouchVehicleControllerModule.Control.Handbrake) > -1)
            {
                return 1;
            }
            return 0;
        }
    }
}
