/*
 * Enumerates wake shapes; RECTANGLE, explicitly 0, is the only member and the default value.
 */
namespace Drasario.Vehicle.DOTS
{
    public enum AeroWakeShape
    {
        RECTANGLE = 0
    }
}
