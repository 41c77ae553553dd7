/*
 * A two-state connectivity value: Offline is 0 and Online is 1.
 */
namespace Drasario.GCU3.Network
{
    public enum GCU3NetworkManagerState
    {
        Offline = 0,
        Online = 1
    }
}
