// Stand-in for Unity's Input System package (UnityEngine.InputSystem.DualShock): not the package; the device kind the game tests devices against; no such device is connected.
namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
    }

    public class DualShock4GamepadHID : DualShockGamepad
    {
    }

    public class DualSenseGamepadHID : DualShockGamepad
    {
    }
}
