/*
 * Declares empty ILoggerTag classes: an outer tag holding two nested tag classes.
 */
using Drasario.Common;

namespace Drasario.StoreCommon
{
    public class LeaderboardStoreTag : ILoggerTag
    {
        public class ServiceInitializerTag : ILoggerTag { }
        public class PlayStationLeaderboardTag : ILoggerTag { }
    }
}
