/*
 * Six sequential states numbered 0 to 5, so a default-initialized value is Disabled.
 */
namespace Drasario.Vehicle.DOTS
{
    public enum ContextState
    {
        Disabled = 0,
        Deactivation,
        Activation,
        Activated,
        Restart,
        Pending
    }
}
