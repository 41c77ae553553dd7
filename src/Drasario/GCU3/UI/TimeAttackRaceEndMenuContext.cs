/*
 * Input context for the time attack end menu. Back and menu are turned off, and IsMouseDisplayed
 * always returns true.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class TimeAttackRaceEndMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        public TimeAttackRaceEndMenuContext( TimeAttackRaceEndMenu handler, MenuContext ownerContext = null )
            : base( handler, ownerContext, ActionFlags.UseMenu | ActionFlags.UseBack )
        {
            IsUsingBack = false;
            IsUsingMenu = false;
        }

        public bool IsMouseDisplayed => true;
    }
}
