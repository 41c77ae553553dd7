/*
 * An empty ILoggerTag type used as the tag for Dtd runtime log calls.
 */
using Drasario.Common;

namespace Drasario.Dtd
{
    public class DtdRuntimeLoggerTags : ILoggerTag { }
}
