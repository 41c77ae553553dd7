/*
 * The vehicle parts that can open: both doors and the engine hood.
 */
namespace Drasario.GCU3.Vehicles.PartsOpener
{
    public enum OpenablePart
    {
        LeftDoor,
        RightDoor,
        EngineHood
    }
}
