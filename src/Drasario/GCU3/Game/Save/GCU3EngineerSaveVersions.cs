/*
 * Byte version numbers for engineer save data, rising from 0 to 2.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3EngineerSaveVersions : byte
    {
        v0_Added = 0,
        v1_AddedDescription = 1,
        v2_AddedVisitedShop = 2
    }
}
