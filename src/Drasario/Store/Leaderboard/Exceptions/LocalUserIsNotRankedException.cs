/*
 * Derives from LeaderboardOperationException, so handlers catching that base type also receive
 * this case along with its status.
 */
namespace Drasario.Store.Leaderboard.Exceptions
{
    public class LocalUserIsNotRankedException : LeaderboardOperationException
    {
        public LocalUserIsNotRankedException(IRequestOperationStatus operationStatus, string message) : base(operationStatus, message)
        {
        }
    }
}
