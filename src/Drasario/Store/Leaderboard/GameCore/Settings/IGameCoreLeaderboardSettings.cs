/*
 * Extends ILeaderboardSettings with a lookup of a LeaderboardXBLInfo entry by its reference
 * string.
 */
namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    public interface IGameCoreLeaderboardSettings : ILeaderboardSettings
    {
        bool TryGetLeaderboardXBLInfo(string leaderboardReference, out LeaderboardXBLInfo leaderboardInfo);
    }
}
