/*
 * Surface categories under a vehicle; Road is zero and so the default.
 */
namespace Drasario.Racing.Actor.VehicleActor
{
    public enum DrivingSurface
    {
        Road = 0,
        Rumble = 1,
        RoadSide = 2
    }
}
