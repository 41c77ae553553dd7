/*
 * Two-way choice on enter: Modify or Preserve; default is Modify.
 */
namespace Drasario.Core.Animation
{
    public enum ModifierOnEnter
    {
        Modify,
        Preserve
    }
}
