using System;

namespace Drasario.StoreLeaderbaord
{
    /// <summary>
    /// Represents a failure to access leaderboard resources because of the ongoing maintenance.
    /// </summary>
    public sealed class LeaderboardMaintenanceException : Exception
    {
        /// <summary>
        /// Carries no message or status, so callers can only detect the maintenance state from the
        /// exception type.
        /// </summary>
        public LeaderboardMaintenanceException()
        {
        }
    }
}
