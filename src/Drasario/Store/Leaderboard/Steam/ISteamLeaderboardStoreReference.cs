/*
 * Describes one Steam store reference as a reference string paired with a name.
 */
namespace Drasario.Store.Leaderboard.Steam
{
    public interface ISteamLeaderboardStoreReference
    {
        string Reference { get; }
        string Name { get; }
    }
}
