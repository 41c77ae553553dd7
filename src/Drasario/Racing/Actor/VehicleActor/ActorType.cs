/*
 * Kinds of race actor; Count (5) equals the number of kinds before it.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public enum ActorType
    {
        RacePlayer = 0,
        RaceGhost = 1,
        RaceAI = 2,
        RaceNetworkPlayer = 3,
        LocalMultiplayer = 4,

        Count = 5
    }
}
