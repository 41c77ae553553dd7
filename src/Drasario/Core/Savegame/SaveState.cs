/*
 * Lists save system activities; Idle is zero, the default.
 */
namespace Drasario.Core.Savegame
{
    public enum SaveState
    {
        Idle,
        Mounting,
        Unmounting,
        Saving,
        Loading,
        Clearing,
    }
}
