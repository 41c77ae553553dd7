/*
 * Exit choice adds Restore, which ModifierOnEnter has no counterpart for.
 */
namespace Drasario.Core.Animation
{
    public enum ModifierOnExit
    {
        Modify,
        Preserve,
        Restore
    }
}
