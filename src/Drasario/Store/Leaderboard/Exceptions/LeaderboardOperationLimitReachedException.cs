/*
 * Exception carrying a message and the request-limit status; its NextRequestAllowed and
 * RemainingRequestCount tell callers when another request may be made.
 */
using System;

namespace Drasario.Store.Leaderboard.Exceptions
{
    public class LeaderboardOperationLimitReachedException : Exception
    {
        public readonly IRequestOperationStatus OperationStatus;
        
        public LeaderboardOperationLimitReachedException(IRequestOperationStatus operationStatus, string message) : base(message)
        {
            OperationStatus = operationStatus;
        }
    }
}
