/*
 * Byte version numbers for building save data; they rise from 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3BuildingSaveVersions : byte
    {
        v0_Added = 0,
        v1_RemoveEngineersFromBuildingSaveData = 1
    }
}
