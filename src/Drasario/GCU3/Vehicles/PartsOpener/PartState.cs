/*
 * The two states a part can be in: Opened (0) and Closed (1).
 */
namespace Drasario.GCU3.Vehicles.PartsOpener
{
    public enum PartState
    {
        Opened,
        Closed
    }
}
