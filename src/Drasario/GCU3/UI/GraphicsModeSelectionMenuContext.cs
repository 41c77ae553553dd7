/*
 * Sets up the graphics mode menu's context by giving the base class the back and menu action
 * flags, then turns off menu, back and submit use on the context.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class GraphicsModeSelectionMenuContext : MenuContext
    {
        public GraphicsModeSelectionMenuContext(GraphicsModeSelectionMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseMenu, OptionFlags.None)
        {
            IsUsingMenu = false;
            IsUsingBack = false;
            IsUsingSubmit = false;
        }
    }
}
