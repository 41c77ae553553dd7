/*
 * Adds to the general leaderboard settings a lookup of a reference's PlayStation info that returns
 * false when none exists.
 */
namespace Drasario.Store.Leaderboard.PlayStation.Settings
{
    public interface IPlayStationLeaderboardSettings : ILeaderboardSettings
    {
        bool TryGetLeaderboardPSNInfo(string leaderboardReference, out LeaderboardPSNInfo leaderboardInfo);
    }
}
