/*
 * Looks up stored login settings by their type, using the try pattern.
 */
using System;
using Drasario.Common;

namespace Drasario.StoreCommon
{
	public interface IStoreLoginSettingsDatabase
	{
		bool TryGetSettingsOfType(Type type, out IStoreLoginSettings leaderboardSettings);
	}
}
