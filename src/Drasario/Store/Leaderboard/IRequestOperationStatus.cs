/*
 * Describes a request limit: whether a request is allowed now, when the next one is allowed, and
 * how many remain.
 */
using System;

namespace Drasario.Store.Leaderboard
{
    public interface IRequestOperationStatus
    {
        bool CanRequest { get; }
        DateTime NextRequestAllowed { get; }
        uint RemainingRequestCount { get; }
    }
}
