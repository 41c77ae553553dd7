/*
 * Menu context for the assistance wizard that declares the Back and Menu actions but switches both
 * off, so neither is used.
 */
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
    public sealed class AssistanceWizardMenuContext : MenuContext
    {
        public AssistanceWizardMenuContext(AssistanceWizardMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseBack | ActionFlags.UseMenu, OptionFlags.None)
        {
            IsUsingMenu = false;
            IsUsingBack = false;
        }
    }
}
