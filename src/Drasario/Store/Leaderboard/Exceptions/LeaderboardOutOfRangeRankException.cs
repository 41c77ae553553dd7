/*
 * Exception carrying the request-limit status and a MaxRank bound, so a caller that asked for a
 * rank above MaxRank can retry within it.
 */
using System;

namespace Drasario.Store.Leaderboard.Exceptions
{
    public class LeaderboardOutOfRangeRankException : Exception
    {
        public readonly IRequestOperationStatus OperationStatus;
        public readonly uint MaxRank;
        
        public LeaderboardOutOfRangeRankException(IRequestOperationStatus operationStatus, uint maxRank, string message) : base(message)
        {
            OperationStatus = operationStatus;
            MaxRank = maxRank;
        }
    }
}
