/*
 * Empty marker classes implementing ILoggerTag: an outer tag with nested Streaming and Visibility
 * tags.
 */
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public class TrackNetworkLoggerTags : ILoggerTag
    {
        public class Streaming : ILoggerTag { }
        public class Visibility : ILoggerTag { }
    }
}
