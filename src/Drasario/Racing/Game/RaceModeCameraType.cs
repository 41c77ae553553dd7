/*
 * Race camera kinds; Count (8) equals the number of kinds before it.
 */
namespace Drasario.Racing.Game
{
    public enum RaceModeCameraType
    {
        Follow,
        Rear,
        Hood,
        Replay,
        Internal,
        FollowFar,
        Bumper,
        Cockpit,
        Count
    }
}
