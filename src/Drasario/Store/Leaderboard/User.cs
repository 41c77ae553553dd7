/*
 * Immutable pair of a user's identifier and nickname, both set once in the constructor.
 */
namespace Drasario.Store.Leaderboard
{
    public struct User
    {
        public readonly string Id;
        public readonly string Nickname;

        public User(string id, string nickname)
        {
            Id = id;
            Nickname = nickname;
        }
    }
}
