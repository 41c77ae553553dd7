using Drasario.Common;

namespace Drasario.RacingLine
{
    /// <summary>
    /// This type has no members of its own; it only implements ILoggerTag.
    /// </summary>
    public class RacingLineLegacyLoggerTag : ILoggerTag
    {
        // it adds no new logging functionality for the RacingLine code.
    }
}
