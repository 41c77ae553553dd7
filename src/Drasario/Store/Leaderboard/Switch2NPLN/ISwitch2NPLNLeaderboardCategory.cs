/*
 * Describes a leaderboard category by its type name and integer id.
 */
namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    public interface ISwitch2NPLNLeaderboardCategory
    {
        string TypeName { get; }
        int Id { get; }
    }
}
