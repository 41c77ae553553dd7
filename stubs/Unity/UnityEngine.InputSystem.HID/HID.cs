// Stand-in for Unity's Input System package (UnityEngine.InputSystem.HID): not the package; the device kind the game tests devices against; no such device is connected.
namespace UnityEngine.InputSystem.HID
{
    public class HID : InputDevice
    {
    }
}
