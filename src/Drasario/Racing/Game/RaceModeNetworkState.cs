/*
 * Network states for race mode; Waiting, not None, is zero and thus the default.
 */
namespace Drasario.Racing.Game
{
    public enum RaceModeNetworkState
    {
        Waiting,
        None,
        Success,
        Error,
        Count,
    }
}
