/*
 * Byte version numbers for owned building save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3OwnedBuildingSaveVersions : byte
    {
        v0_Added = 0
    }
}
