/*
 * Haptic trigger sources, an event or a material; Event is the default.
 */
namespace Drasario.Racing.Inputs.Haptics
{
    public enum HapticTriggerMode
    {
        Event,
        Material
    }
}
