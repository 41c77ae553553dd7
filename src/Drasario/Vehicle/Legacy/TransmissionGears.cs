/*
 * Gear index enums for clutch and gearbox; each Count equals its member count, 2 and 3.
 */
namespace Drasario.Vehicle.Legacy
{
    internal enum ClutchGear
    {
        Input = 0,
        Output,

        Count,
    }

    internal enum GearBoxGear
    {
        Input = 0,
        Idler,
        Output,

        Count,
    }
}
