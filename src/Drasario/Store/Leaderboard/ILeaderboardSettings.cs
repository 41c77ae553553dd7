using Drasario.StoreCommon;

namespace Drasario.Store.Leaderboard
{
    /// <summary>
    /// Marker for a platform's leaderboard settings; the leaderboard service asks the settings
    /// database for its own kind.
    /// </summary>
    public interface ILeaderboardSettings : IStoreSettings
    {
    }
}
