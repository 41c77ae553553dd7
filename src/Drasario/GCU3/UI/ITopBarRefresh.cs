/*
 * Raises an event carrying the menu whose top bar should be refreshed.
 */
using System;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
	public interface ITopBarRefresh
	{
		event Action<IMenu> TopBarRefreshRequested;
	}
}
