/*
 * Converts a Leaderboard to and from format T, pairing each output with a Success or Failed
 * status.
 */
namespace Drasario.Game.Leaderboard
{
    public interface ILeaderboardSerializer<T>
    {       
        public (SerializationResult, T) Serialize(Leaderboard leaderboard);

        public (SerializationResult, Leaderboard) Deserialize(T input);
    }

    public enum SerializationResult
    {
        Failed,
        Success
    }
}
