/*
 * Menu context for the grid selector that turns on back handling.
 */
using Drasario.Core.UI;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuGridSelectorMenuContext : MenuContext
	{
		public DebugMenuGridSelectorMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.None | ActionFlags.UseBack, OptionFlags.None)
		{
			// Set after the base constructor has received the UseBack flag, so the context starts
			// with back use enabled.
			IsUsingBack = true;
		}
	}
}
