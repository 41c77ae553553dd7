/*
 * Supplies the read-only list of unique ids for help bar elements.
 */
using System.Collections.Generic;
using Drasario.Core;

namespace Drasario.GCU3.UI
{
	public interface IHelpBarContent
	{
		IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds();
	}
}
