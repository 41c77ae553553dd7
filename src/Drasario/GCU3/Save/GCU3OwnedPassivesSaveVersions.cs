/*
 * Byte version numbers for owned passives save data, starting at 0.
 */
namespace Drasario.GCU3.Save
{
    public enum GCU3OwnedPassivesSaveVersions : byte
    {
        v0_Added = 0
    }
}
