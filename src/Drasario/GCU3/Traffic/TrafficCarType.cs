/*
 * Traffic vehicle kinds with explicit values; None is 0.
 */
namespace Drasario.GCU3.Traffic
{
    public enum TrafficCarType
    {
        None = 0,
        Car = 1,
        Semi = 2,
        Truck = 3
    }
    
}
