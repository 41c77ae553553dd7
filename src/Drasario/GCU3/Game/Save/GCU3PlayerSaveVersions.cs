/*
 * Byte version numbers for player save data, rising from 0 to 2.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3PlayerSaveVersions : byte
    {
        v0_Added = 0,
        v1_GCU3VehicleSaveData = 1,
        v2_ConcatenatePassives = 2
    }
}
