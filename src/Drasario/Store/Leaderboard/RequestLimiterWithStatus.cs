/*
 * Adds IRequestOperationStatus to RequestLimiter; the inherited CanRequest, NextRequestAllowed and
 * RemainingRequestCount satisfy the interface.
 */
using System;

namespace Drasario.Store.Leaderboard
{
    public class RequestLimiterWithStatus : RequestLimiter, IRequestOperationStatus
    {
        public RequestLimiterWithStatus(TimeSpan periode, uint maxRequestAllowed) 
            : base(periode, maxRequestAllowed)
        {
        }
    }
}
