/*
 * Logger tag types, passed as generic arguments when logging tool errors.
 */
using Drasario.Common;

namespace Drasario.GCU3.Tools
{
    public class ToolsTags : ILoggerTag
    {
        public class WorldBuilderTag : ILoggerTag
        { }
    }
}
