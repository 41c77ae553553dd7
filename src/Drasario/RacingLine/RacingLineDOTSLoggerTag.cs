/*
 * Empty internal class that only implements ILoggerTag and adds no members.
 */
using Drasario.Common;

namespace Drasario.RacingLine
{
    internal class RacingLineDOTSLoggerTag : ILoggerTag { }
}
