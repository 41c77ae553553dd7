/*
 * A single parameterless hook for setting up a frame pool.
 */
namespace Drasario.Common
{
    public interface IFramePoolInitializer
    {
        void Initialize();
    }
}
