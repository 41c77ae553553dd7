/*
 * Pairs a retrieved leaderboard with the request-limit status of that retrieval, so callers also
 * learn when they may request again.
 */
namespace Drasario.Store.Leaderboard
{
    public struct RetrieveLeaderboardResult
    {
        public readonly Leaderboard Leaderboard;
        public readonly IRequestOperationStatus Status;

        public RetrieveLeaderboardResult(Leaderboard leaderboard, IRequestOperationStatus status)
        {
            Leaderboard = leaderboard;
            Status = status;
        }
    }
}
