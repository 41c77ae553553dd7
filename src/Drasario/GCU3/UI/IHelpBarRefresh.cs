/*
 * Raises an event carrying the menu whose help bar should be refreshed.
 */
using System;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
	public interface IHelpBarRefresh
	{
		event Action<IMenu> HelpBarRefreshRequested;
	}
}
