// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Switch): not the package; the device kind the game tests devices against; no such device is connected.
namespace UnityEngine.InputSystem.Switch
{
    public class SwitchProControllerHID : Gamepad
    {
    }
}
