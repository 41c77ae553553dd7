/*
 * Race mode status: in game, replay or paused; Count (3) is the number of statuses.
 */
namespace Drasario.Racing.Game
{
    public enum RaceModeGameStatus
    {
        Game,
        Replay,
        Pause,
        Count
    }
}
