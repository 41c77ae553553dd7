/*
 * Extends the general leaderboard settings with an array of store references.
 */
namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    public interface ISwitch2NPLNLeaderboardSettings : ILeaderboardSettings
    {
        ISwitch2NPLNLeaderboardStoreReference[] StoreReferences { get; }
    }
}
