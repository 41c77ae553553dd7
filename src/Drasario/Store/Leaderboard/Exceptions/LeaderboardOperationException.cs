/*
 * Exception for a failed leaderboard operation, carrying the request-limit status so handlers can
 * tell whether and when a retry is allowed.
 */
using System;

namespace Drasario.Store.Leaderboard.Exceptions
{
    public class LeaderboardOperationException : Exception
    {
        public readonly IRequestOperationStatus OperationStatus;
        
        public LeaderboardOperationException(IRequestOperationStatus operationStatus, string message) : base(message)
        {
            OperationStatus = operationStatus;
        }

        /// <summary>
        /// Uses the fixed message "Operation Failed"; the underlying details stay reachable through
        /// InnerException.
        /// </summary>
        public LeaderboardOperationException(IRequestOperationStatus operationStatus, Exception innerException) : base("Operation Failed", innerException)
        {
            OperationStatus = operationStatus;
        }
    }
}
