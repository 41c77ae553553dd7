/*
 * Byte version numbers for achievements save data, starting at 0.
 */
namespace Drasario.GCU3.Game.Save
{
    public enum GCU3AchievementsSaveVersions : byte
    {
        v0_Added = 0
    }
}
