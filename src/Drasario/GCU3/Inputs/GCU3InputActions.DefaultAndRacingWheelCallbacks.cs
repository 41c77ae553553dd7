/*
 * Declares two callback contracts inside the partial input-action class, one per vehicle control
 * profile: a default one and a racing-wheel one, with the same fourteen methods. Each method takes
 * an InputAction.CallbackContext, so a receiver implements an interface and reads the action's
 * state from that context.
 */
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

namespace Drasario.GCU3.Inputs
{
    public partial class @GCU3InputActions : IInputActionCollection2, System.IDisposable
    {
        /// <summary>
        /// Callbacks for the default vehicle profile; an implementer must supply all fourteen
        /// methods, even ones it ignores.
        /// </summary>
        public interface IVehicleProfile_defaultActions
        {
            /// <summary>
            /// An Input System context gives its phase (started, performed or canceled) and its
            /// value through ReadValue, so a handler should check the phase, since one press can
            /// report several phases.
            /// </summary>
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        public interface IVehicleRacingWheelProfileActions
        {
            /// <summary>
            /// These match the default interface in name and signature, so one class implementing
            /// both serves either profile with a single set of public methods.
            /// </summary>
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
    }
}
