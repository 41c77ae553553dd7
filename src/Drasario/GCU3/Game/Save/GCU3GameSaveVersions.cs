/*
 * Byte version numbers for game save data, rising from 0 to 5 in declaration order.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3GameSaveVersions : byte
    {
        v0_Added = 0,
        v1_gamepadProfile = 1,
        v2_gamepadProfileRemoved = 2,
        v3_preferredHotspotsAdded = 3,
        v4_AssistancesMoved = 4,
        v5_GearBoxAdded = 5
    }
}
