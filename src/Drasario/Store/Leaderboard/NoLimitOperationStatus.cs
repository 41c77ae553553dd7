/*
 * Status for an unlimited operation: it is always allowed, allowed immediately, and reports
 * uint.MaxValue remaining requests.
 */
using System;

namespace Drasario.Store.Leaderboard
{
    public class NoLimitOperationStatus : IRequestOperationStatus
    {
        public bool CanRequest => true;
        public DateTime NextRequestAllowed => DateTime.UtcNow;
        public uint RemainingRequestCount => UInt32.MaxValue;
    }
}
