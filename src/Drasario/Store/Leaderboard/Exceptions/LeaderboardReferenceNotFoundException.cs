/*
 * Exception carrying a message and the request-limit status at the time of failure, for callers
 * deciding whether to retry.
 */
using System;

namespace Drasario.Store.Leaderboard.Exceptions
{
    public class LeaderboardReferenceNotFoundException : Exception
    {
        public readonly IRequestOperationStatus OperationStatus;

        public LeaderboardReferenceNotFoundException(IRequestOperationStatus operationStatus, string message) : base(
            message)
        {
            OperationStatus = operationStatus;
        }
    }
}
