/*
 * Empty type implementing ILoggerTag, usable as a road-graph logging tag.
 */
using Drasario.Common;

namespace Drasario.RoadGraph
{
    public class RoadGraphRuntimeLoggerTags : ILoggerTag {}
}
