using UnityEngine;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// Touch phase shortcuts; Began counts as neither over nor held.
    /// </summary>
    public static class InputExtensions
    {
        /// <summary>
        /// Return true if the phase is either ended or cancelled, false otherwise.
        /// </summary>
        /// <param name="phase">The TouchPhase used the ask for "past".</param>
        /// <returns>True if the phase is either ended or cancelled, false otherwise.</returns>
        public static bool IsOver(this TouchPhase phase) => phase == TouchPhase.Ended || phase == TouchPhase.Canceled;
        /// <summary>
        /// Return true if the phase is either stationary or moved, false otherwise.
        /// </summary>
        /// <param name="phase">The TouchPhase used the ask for "active".</param>
        /// <returns>True if the phase is either stationary or moved, false otherwise.</returns>
        public static bool IsHeld(this TouchPhase phase) => phase == TouchPhase.Stationary || phase == TouchPhase.Moved;

        /// <summary>
        /// The first control bound to the action that belongs to the device, or null when the action
        /// has none on it.
        /// </summary>
        public static UnityEngine.InputSystem.InputControl GetControlForInputDevice(this UnityEngine.InputSystem.InputAction action, UnityEngine.InputSystem.InputDevice device)
        {
            if (device == null)
            {
                return null;
            }
            foreach (var control in action.controls)
            {
                if (control.device == device)
                {
                    return control;
                }
            }
            return null;
        }
    }
}
