/*
 * Lists request states; None is an alias of Running, both zero.
 */
namespace Drasario.Core.Network
{
    public enum NetworkResult
    {
        None = Running,
        Running = 0,
        Success = 1,
        Failed = 2,
    }
}
