using System;

namespace Drasario.Store.Leaderboard
{
    /// <summary>
    /// Some operations may be limited on some platforms, this exposes an interface to handle this on all platforms
    /// </summary>
    public abstract class ILeaderboardOperation<t_operationDelegate>
    {
        /// <summary>
        /// Indicates whether the operation can be requested immediately (ie. has it been suspended due to a limit)
        /// </summary>
        public abstract bool CanRequest { get; }

        /// <summary>
        /// The next time this request will be allowed
        /// </summary>
        public abstract DateTime NextRequestAllowed { get; }

        /// <summary>
        /// The remaining amount of requests for the current time window
        /// </summary>
        public abstract uint RemainingRequestCount { get; }

        /// <summary>
        /// Delegate that performs the operation; its signature is set by the type parameter, so
        /// each operation chooses its own arguments and result.
        /// </summary>
        public abstract t_operationDelegate Execute { get; }

        /// <summary>
        /// Internal constructor means only this assembly can derive operations, though callers
        /// outside it can still hold and query them.
        /// </summary>
        internal ILeaderboardOperation() { }
    }
}
