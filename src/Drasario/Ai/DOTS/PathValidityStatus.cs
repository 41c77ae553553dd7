/*
 * Path validity states. The zero value NotGeneratedYet is what a default-initialised status holds.
 */
namespace Drasario.Ai.DOTS
{
    public enum PathValidityStatus
    {
        NotGeneratedYet = 0,
        Valid,
        WasTeleported,
        Invalid,
    }
}
