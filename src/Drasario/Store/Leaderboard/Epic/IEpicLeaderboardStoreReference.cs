/*
 * Describes one Epic leaderboard entry and the aggregation modes available for its state value.
 */
namespace Drasario.Store.Leaderboard.Epic
{
	public interface IEpicLeaderboardStoreReference
	{
		string Reference { get; }

		string Id { get; }

		string StateName { get; }

		EpicLeaderboardAggregation StateAggregation { get; }
	}


	public enum EpicLeaderboardAggregation
	{
		Min,
		Max,
		Sum,
		Latest
	}
}
