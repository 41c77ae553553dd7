/*
 * Byte version numbers for control save data, rising from 0 to 3.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3ControlSaveVersions : byte
    {
        v0_Added = 0,
        v1_Added_Vibrations = 1,
        v2_Added_Rebind = 2,
        v3_Added_RacingWheel = 3
    }
}
