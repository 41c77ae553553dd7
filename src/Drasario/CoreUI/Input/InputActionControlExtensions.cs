using System;
using UnityEngine.InputSystem;

namespace Drasario.CoreUI.Input
{
    /// <summary>
    /// Lookups the input prompts make between an action's bindings and a device's controls.
    /// </summary>
    public static class InputActionControlExtensions
    {
        /// <summary>
        /// The control that the binding at bindingIndex resolves to: on the given device, or among
        /// the action's controls when no device is given. Null when it resolves to none.
        /// </summary>
        public static InputControl GetControlForBindingIndex(this InputAction action, int bindingIndex, InputDevice device = null)
        {
            var bindings = action.bindings;
            if (bindingIndex < 0 || bindingIndex >= bindings.Count)
            {
                return null;
            }

            string path = bindings[bindingIndex].effectivePath;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            var controls = device != null ? device.allControls : action.controls;
            foreach (var control in controls)
            {
                if (InputControlPath.Matches(path, control))
                {
                    return control;
                }
            }

            return null;
        }

        /// <summary>
        /// For a keyboard key, the path of the key named as this key is displayed under the current
        /// keyboard layout (the key labelled "A" gives "a"); controlPath is updated and returned.
        /// Other controls, or a display name that names no key, keep controlPath as it is.
        /// </summary>
        public static string RecomputeKeyboardControlPathFromDisplayName(this InputControl control, ref string controlPath)
        {
            if (!(control.device is Keyboard keyboard) || string.IsNullOrEmpty(control.displayName))
            {
                return controlPath;
            }

            foreach (var key in keyboard.allControls)
            {
                if (key != keyboard && string.Equals(key.name, control.displayName, StringComparison.OrdinalIgnoreCase))
                {
                    controlPath = key.name;
                    break;
                }
            }

            return controlPath;
        }
    }
}
