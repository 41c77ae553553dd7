/*
 * Declares an empty class that implements ILoggerTag and adds no members.
 */
using Drasario.Common;

namespace Drasario.Terrain
{
    public class MicroBiomeLoggerTag : ILoggerTag
    {
    }
}
