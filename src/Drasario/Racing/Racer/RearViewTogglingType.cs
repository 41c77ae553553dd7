/*
 * Rear-view switching requests: toggle, or set explicitly on or off.
 */
namespace Drasario.Racing.Racer
{
    public enum RearViewTogglingType
    {
        Toggle,
        Explicit_On,
        Explicit_Off,
    }
}
