/*
 * Classifies input devices into InputStyle values in two ways: by the device's runtime type, or by
 * a layout name string. The type lookup tests classes in order and logs an error for unmatched
 * devices. The layout lookup is an exact string match that silently falls back to Unknown.
 */
using Drasario.Common;

using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.Switch;
using UnityEngine.InputSystem.XInput;

namespace Drasario.Core.Inputs
{
    public static class InputStyleParser
    {
        public static InputStyle GetInputStyleFromDevice(InputDevice inputDevice)
        {
            if (inputDevice == null)
                return InputStyle.Unknown;

            // Checks run top to bottom and the first match wins.
            if (inputDevice is Keyboard or Mouse)
                return InputStyle.KeyboardMouse;
            // XBOX
            if (inputDevice is XInputController)
                return InputStyle.XBoxOne;
            // Any Joystick is also classed as XBoxOne.
            if (inputDevice is Joystick)
                return InputStyle.XBoxOne;
            // Sony
            if (inputDevice is DualSenseGamepadHID)
                return InputStyle.PS5;
            // DualShock 4 and generic DualShock devices map to PS5 here, whereas the layout lookup
            // below maps "DualShockGamepad" to PS4.
            if (inputDevice is DualShock4GamepadHID)
                return InputStyle.PS5;
            if (inputDevice is DualShockGamepad)
                return InputStyle.PS5;
            // Nintendo
            if (inputDevice is SwitchProControllerHID)
                return InputStyle.SwitchPro;

            if (inputDevice is IRacingWheelDevice)
                return InputStyle.RacingWheel;

            // Null was handled above, so this branch logs only real but unrecognised devices
            // before returning Unknown.
            IDrasarioLogger.LogError<CoreTags.Inputs>("No input style found for device " + (inputDevice?.name ?? "<null>"));
            return InputStyle.Unknown;
        }

        public static InputStyle GetInputStyleFromInputDeviceLayout(string inputDeviceLayout)
        {
            // The match is exact and case-sensitive, and a null or unlisted layout gives Unknown
            // without logging.
            return inputDeviceLayout switch
            {
                "XInputController" or "Gamepad" => InputStyle.XBoxOne,
                // Sony
                "DualShockGamepad" => InputStyle.PS4,
                "Keyboard" or "Mouse" => InputStyle.KeyboardMouse,
                "RacingWheel" => InputStyle.RacingWheel,
                "SwitchDual" => InputStyle.SwitchDual,
                "SwitchHandheld" => InputStyle.SwitchHandheld,
                "SwitchJoyconLeft" => InputStyle.SwitchJoyconLeft,
                "SwitchJoyconRight" => InputStyle.SwitchJoyconRight,
                _ => InputStyle.Unknown,
            };
        }
    }
}
