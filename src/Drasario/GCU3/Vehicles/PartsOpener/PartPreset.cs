/*
 * Opening presets grouped by part, right door, left door and engine hood, with Custom last. Values
 * are implicit from 0, so inserting a member renumbers every later one.
 */
namespace Drasario.GCU3.Vehicles.PartsOpener
{
    public enum PartPreset
    {
        RightDoor_Normal,
        RightDoor_Butterfly,
        RightDoor_Elytra,

        LeftDoor_Normal,
        LeftDoor_Butterfly,
        LeftDoor_Elytra,

        EngineHood_Front_Normal,
        EngineHood_Front_Reverse,
        EngineHood_Rear,

        Custom
    }
}
