/*
 * Pairs a string reference with the leaderboard category it belongs to.
 */
namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    public interface ISwitch2NPLNLeaderboardStoreReference
    {
        string Reference { get; }
        ISwitch2NPLNLeaderboardCategory Category { get; }
    }
}
