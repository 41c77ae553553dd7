/*
 * Supplies the server time as an unsigned count of milliseconds.
 */
namespace Drasario.Common.RealTimeNetwork
{
    public interface IServerTimeProvider
    {
        ulong ServerTimeMS { get; }
    }
}
