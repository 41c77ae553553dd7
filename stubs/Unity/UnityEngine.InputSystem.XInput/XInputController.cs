// Stand-in for Unity's Input System package (UnityEngine.InputSystem.XInput): not the package; the device kind the game tests devices against; no such device is connected.
namespace UnityEngine.InputSystem.XInput
{
    public class XInputController : Gamepad
    {
    }
}
