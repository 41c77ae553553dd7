/*
 * Byte version numbers for owned engineers save data, rising from 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3OwnedEngineersSaveVersions : byte
    {
        v0_Added = 0,
        v1_MutualizeStaffsAccrossCountries = 1,
    }
}
