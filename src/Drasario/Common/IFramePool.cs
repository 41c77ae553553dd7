/*
 * A resettable pool that reports statistics and can also be cleared outright.
 */
namespace Drasario.Common
{
    public interface IFramePool : IResetable, IPoolStats
    {
        void Clear();
    }
}
