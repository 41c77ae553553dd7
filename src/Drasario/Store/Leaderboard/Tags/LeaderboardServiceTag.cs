using Drasario.Common;

namespace Drasario.Store.Leaderboard.Tags
{
    /// <summary>
    /// Tag for Loggers.
    /// </summary>
    public class LeaderboardServiceTag : ILoggerTag
    {
    }
}
