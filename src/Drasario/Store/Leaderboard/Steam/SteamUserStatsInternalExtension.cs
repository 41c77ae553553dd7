/*
 * Turns three Steam user stats calls into awaitable tasks and maps a downloaded Steam entry to the
 * store's entry type. Each async method starts the Steam call and binds a CallResult to the
 * returned handle. It then completes a TaskCompletionSource from the callback, with the data, or
 * with a plain Exception when Steam flags failure. The task finishes only when Steam dispatches
 * that callback. After the awaited result arrives, the CallResult is disposed.
 */
using System.Threading.Tasks;

namespace Drasario.Store.Leaderboard.Steam
{
	internal static class SteamUserStatsInternalExtension
	{
		public static async Task<Steamworks.LeaderboardFindResult_t> FindLeaderboard(string leaderboardName)
		{
			var call = Steamworks.SteamUserStats.FindLeaderboard(leaderboardName);
			// Created without a callback; Set below attaches the completion callback to this
			// call's handle.
			Steamworks.CallResult<Steamworks.LeaderboardFindResult_t>? result = new Steamworks.CallResult<Steamworks.LeaderboardFindResult_t>(null);
			TaskCompletionSource<Steamworks.LeaderboardFindResult_t> tcs = new TaskCompletionSource<Steamworks.LeaderboardFindResult_t>();

			result.Set(call, (data, failure) =>
			{
				if(failure)
				{
					// The exception carries no message, so callers learn only that the Steam call
					// failed.
					tcs.SetException(new System.Exception());
				}
				else
				{
					tcs.SetResult(data);
				}
			});

			// The CallResult is used again after this await, so it stays reachable until the
			// callback has fired.
			var toReturn = await tcs.Task;
			result.Dispose();
			return toReturn;
		}

		public static async Task<Steamworks.LeaderboardScoresDownloaded_t> DownloadLeaderboardEntries(Steamworks.SteamLeaderboard_t steamLeaderboard, Steamworks.ELeaderboardDataRequest dataRequest, int start, int end)
		{
			var call = Steamworks.SteamUserStats.DownloadLeaderboardEntries(steamLeaderboard, dataRequest, start, end);
			Steamworks.CallResult<Steamworks.LeaderboardScoresDownloaded_t>? result = new Steamworks.CallResult<Steamworks.LeaderboardScoresDownloaded_t>(null);
			TaskCompletionSource<Steamworks.LeaderboardScoresDownloaded_t> tcs = new TaskCompletionSource<Steamworks.LeaderboardScoresDownloaded_t>();

			result.Set(call, (data, failure) =>
			{
				if(failure)
				{
					tcs.SetException(new System.Exception());
				}
				else
				{
					tcs.SetResult(data);
				}
			});

			var toReturn = await tcs.Task;
			result.Dispose();
			return toReturn;
		}

		public static async Task<Steamworks.LeaderboardScoreUploaded_t> UploadLeaderboardScore(Steamworks.SteamLeaderboard_t steamLeaderboard, int value, int[]? contextData = null, Steamworks.ELeaderboardUploadScoreMethod uploadMedthod = Steamworks.ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest)
		{
			int contextDataCount = 0;
			if(contextData != null) 
			{
				// Steam takes the context length separately; with no array the count stays zero.
				contextDataCount = contextData.Length; 
			}

			var call = Steamworks.SteamUserStats.UploadLeaderboardScore(steamLeaderboard, uploadMedthod, value, contextData, contextDataCount);
			Steamworks.CallResult<Steamworks.LeaderboardScoreUploaded_t>? result = new Steamworks.CallResult<Steamworks.LeaderboardScoreUploaded_t>(null);
			TaskCompletionSource<Steamworks.LeaderboardScoreUploaded_t> tcs = new TaskCompletionSource<Steamworks.LeaderboardScoreUploaded_t>();

			result.Set(call, (data, failure) =>
			{
				if(failure)
				{
					tcs.SetException(new System.Exception());
				}
				else
				{
					tcs.SetResult(data);
				}
			});

			var toReturn = await tcs.Task;
			result.Dispose();
			return toReturn;
		}

		public static LeaderboardEntry ToLeaderboardEntry(this Steamworks.LeaderboardEntry_t steamLeaderboardEntry, string userId, string nickname, ulong? basicContext = null)
		{
			User user = new User(userId, nickname);
			// Steam's signed rank and score are cast to uint for the store entry, alongside the
			// caller-supplied user id and nickname.
			return new LeaderboardEntry(user, (uint)steamLeaderboardEntry.m_nGlobalRank, (uint)steamLeaderboardEntry.m_nScore, basicContext);
		}
	}
}
