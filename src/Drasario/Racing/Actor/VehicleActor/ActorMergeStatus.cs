/*
 * States of a vehicle actor's merge, including merged but prevented.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public enum ActorMergeStatus
    {
        NotMerged = 0,
        Merged = 1,
        Merged_Prevented = 2,
    }
}
