/*
 * Surface category of a physics material; Invalid is 0, the default value.
 */
namespace Drasario.Physics
{
    public enum PhysicsMaterialCategory
    {
        Invalid = 0,
        Floor = 1,
        Offroad = 2,
        Road = 3,
        RoadSide = 4,
        Wall = 5,
        SandPit = 6,
        OffRoadInPit = 7
    }
}
