/*
 * Merge domains for a vehicle actor; Count (4) equals the number of values before it.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public enum ActorMergeDomain
    {
        Nothing = 0,
        Everything = 1,
        Frame = 2,
        External = 3,
        
        Count = 4,
    }
}
