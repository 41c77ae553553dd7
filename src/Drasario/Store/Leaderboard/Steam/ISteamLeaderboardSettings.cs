/*
 * Steam leaderboard settings extend the base settings with an array of store references.
 */
using Drasario.Store.Leaderboard.Steam;

namespace Drasario.Store.Leaderboard.Steam
{
    public interface ISteamLeaderboardSettings : ILeaderboardSettings
    {
        ISteamLeaderboardStoreReference[] StoreReferences { get; }
    }
}
