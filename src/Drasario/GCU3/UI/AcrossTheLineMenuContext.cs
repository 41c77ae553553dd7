/*
 * Menu context for AcrossTheLineMenu, built with the menu and back action flags, after which the
 * constructor sets IsUsingBack and IsUsingMenu to false.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class AcrossTheLineMenuContext : MenuContext
    {
        public AcrossTheLineMenuContext(
            AcrossTheLineMenu handler,
            MenuContext ownerContext = null
        )
            : base(
                handler,
                ownerContext,
                MenuContext.ActionFlags.UseMenu | MenuContext.ActionFlags.UseBack,
                MenuContext.OptionFlags.None
            )
        {
            // These assignments override what the base flags enabled, leaving both actions
            // switched off for this context.
            IsUsingBack = false;
            IsUsingMenu = false;
        }
    }
}
