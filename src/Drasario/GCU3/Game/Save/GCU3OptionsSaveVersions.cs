/*
 * Byte version numbers for options save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3OptionsSaveVersions : byte
    {
        v0_Added = 0
    }
}
