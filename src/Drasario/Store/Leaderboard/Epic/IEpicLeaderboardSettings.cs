/*
 * Settings contract for Epic leaderboards, adding an auto-resolve flag and store references.
 */
namespace Drasario.Store.Leaderboard.Epic
{
	public interface IEpicLeaderboardSettings : ILeaderboardSettings
	{
		bool AutoResolveDefinitions { get; }

		IEpicLeaderboardStoreReference[] StoreReferences { get; }
	}
}
