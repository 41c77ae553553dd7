/*
 * Exposes a player index that is nullable, so it may be absent.
 */
namespace Drasario.GCU3.UI
{
	using System;

	public interface IPlayerSelectionDataProvider
	{
		Nullable<int> SpecificPlayerIndex { get; }
	}
}
