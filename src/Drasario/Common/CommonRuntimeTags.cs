/*
 * Empty marker types implementing ILoggerTag; the logger takes them as generic arguments.
 */
namespace Drasario.Common
{
    public class CommonRuntimeTags : ILoggerTag
    {
        public class SceneManagement : ILoggerTag
        {
        }
    }
}
