/*
 * Byte version numbers for audio save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3AudioSaveVersions : byte
    {
        v0_Added = 0
    }
}
