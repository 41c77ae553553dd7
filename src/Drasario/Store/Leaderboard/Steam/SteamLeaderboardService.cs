/*
 * Reads Steam leaderboards and uploads scores to them for the references named in the settings.
 * Initialize must run first. It gets the Steam login service from the store singleton and builds
 * the map from store reference to Steam leaderboard name. The three retrieve methods only pick a
 * Steam request kind and an index range, then hand off to GetLeaderboard. GetLeaderboard and
 * SendEntryAsync both check sign-in, resolve the name and reuse the shared cache of leaderboard
 * handles. An optional 64-bit context value travels with each score as two 32-bit integers.
 */
using Drasario.Store.Leaderboard.Exceptions;
using Drasario.StoreCommon;
using Drasario.StoreCommon.Steam;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drasario.Store.Leaderboard.Steam
{
	public class SteamLeaderboardService : ILeaderboardStoreService<ISteamLeaderboardSettings>
	{
		/// <summary>
		/// Steam leaderboard handles keyed by leaderboard name, filled on first use so later calls
		/// skip the find round trip.
		/// </summary>
		private Dictionary<string, Steamworks.SteamLeaderboard_t> _leaderboardCache = new Dictionary<string, Steamworks.SteamLeaderboard_t>();
		/// <summary>
		/// Maps each configured store reference to its Steam leaderboard name; only Initialize
		/// fills it.
		/// </summary>
		private Dictionary<string, string> _leaderboardStoreReference = new Dictionary<string, string>();
		private ISteamLeaderboardSettings _settings;
		private SteamLoginStoreService _loginService;

		public override bool SupportBasicContext => true;

		public override Task Initialize(ILeaderboardSettings settings)
		{
			// Every read and upload checks sign-in through this service, so initialization stops
			// when it is missing.
			if(!StoreSingleton.Instance.TryGetService<SteamLoginStoreService>(out _loginService))
			{
				throw new StoreNotInitializedException("LoginService SteamLoginStoreService not found");
			}

			if(settings is ISteamLeaderboardSettings steamSettings)
			{
				_settings = steamSettings;
				for(int i = 0; i < _settings.StoreReferences.Length; ++i)
				{
					// Dictionary.Add throws if the same reference appears twice in the settings.
					_leaderboardStoreReference.Add(_settings.StoreReferences[i].Reference, _settings.StoreReferences[i].Name);
				}
			}
			else
			{
				throw new StoreNotInitializedException("The settings are not an ISteamLeaderboardSettings");
			}

			return Task.CompletedTask;
		}

		public override Task<RetrieveLeaderboardResult> RetrieveFriendLeaderboardAsync(string leaderboardRef, uint maxFriendCount)
		{
			// Clamped so the int cast below stays non-negative; 4,000,000,000 becomes
			// 2,147,483,647.
			if(maxFriendCount > int.MaxValue)
			{
				maxFriendCount = int.MaxValue;
			}

			int start = 0;
			int end = (int)maxFriendCount;
			return GetLeaderboard(leaderboardRef, Steamworks.ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends, start, end);
		}

		public override Task<RetrieveLeaderboardResult> RetrieveLeaderboardAroundAsync(string leaderboardRef, uint beforeCount, uint afterCount)
		{
			// A negative start asks for entries ranked above the current user, so beforeCount 3
			// and afterCount 5 give the range -3 to 5.
			int start = -(int)beforeCount;
			int end = (int)afterCount;

			return GetLeaderboard(leaderboardRef, Steamworks.ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, start, end);
		}

		public override Task<RetrieveLeaderboardResult> RetrieveLeaderboardAsync(string leaderboardRef, uint start, uint count)
		{
			// The end index is start plus count, so start 10 and count 20 request 10 to 30.
			int end = (int)(start + count);
			return GetLeaderboard(leaderboardRef, Steamworks.ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, (int)start, end);
		}

		public override async Task<IRequestOperationStatus> SendEntryAsync(string leaderboardRef, uint value, ulong? basicContext = null)
		{
			int[]? context = null;
			if(basicContext != null)
			{
				context = new int[2];
				// The high 32 bits go in the first slot and the low 32 bits in the second, so
				// 0x0000000100000002 becomes [1, 2]; GetLeaderboard rebuilds the value in this
				// order.
				context[0] = (int)(basicContext >> 32);
				context[1] = (int)basicContext;
			}

			if(!_loginService.IsLoggedIn)
			{
				throw new NotSignedInException();
			}

			// An unknown reference and one mapped to an empty name are both reported as not found.
			if(!TryGetLeaderboardName(leaderboardRef, out var leaderboardName) || string.IsNullOrEmpty(leaderboardName))
			{
				throw new LeaderboardReferenceNotFoundException(new NoLimitOperationStatus(), leaderboardRef + " do not have name assigned");
			}

			if(!_leaderboardCache.TryGetValue(leaderboardName, out Steamworks.SteamLeaderboard_t leaderboard))
			{
				var result = await SteamUserStatsInternalExtension.FindLeaderboard(leaderboardName);
				leaderboard = result.m_hSteamLeaderboard;
				_leaderboardCache[leaderboardName] = leaderboard;
			}

			// Steam scores are signed 32-bit, so larger values are capped at int.MaxValue before
			// the cast.
			if(value > int.MaxValue)
			{
				value = int.MaxValue;
			}

			// KeepBest lets Steam keep the player's stored score when it beats the new one.
			await SteamUserStatsInternalExtension.UploadLeaderboardScore(leaderboard, (int)value, context, Steamworks.ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest);

			return new NoLimitOperationStatus();
		}

		public override void Dispose()
		{
			// Once cleared, the retrieve and send methods cannot be used again.
			_leaderboardCache = null!;
			_leaderboardStoreReference = null;
			_settings = null!;
			_loginService = null!;
		}

		private async Task<RetrieveLeaderboardResult> GetLeaderboard(string leaderboardRef, Steamworks.ELeaderboardDataRequest leaderboardDataRequest, int start, int end)
		{
			if(!_loginService.IsLoggedIn)
			{
				throw new NotSignedInException();
			}

			if(!TryGetLeaderboardName(leaderboardRef, out var leaderboardName) || string.IsNullOrEmpty(leaderboardName))
			{
				throw new LeaderboardReferenceNotFoundException(new NoLimitOperationStatus(), leaderboardRef + " do not have name assigned");
			}

			if(!_leaderboardCache.TryGetValue(leaderboardName, out Steamworks.SteamLeaderboard_t leaderboard))
			{
				var result = await SteamUserStatsInternalExtension.FindLeaderboard(leaderboardName);
				leaderboard = result.m_hSteamLeaderboard;
				_leaderboardCache[leaderboardName] = leaderboard;
			}

			var entriesResultsResult = await SteamUserStatsInternalExtension.DownloadLeaderboardEntries(leaderboard, leaderboardDataRequest, start, end);
			uint count = (uint)entriesResultsResult.m_cEntryCount;

			uint? localPlayerRank = null;
			Steamworks.CSteamID currentUser = Steamworks.SteamUser.GetSteamID();

			List<LeaderboardEntry> entries = new List<LeaderboardEntry>();
			for(int i = 0; i < count; i++)
			{
				int[] userContexts = new int[2];
				// Up to two context integers per entry are read into userContexts, matching the
				// two SendEntryAsync writes.
				Steamworks.SteamUserStats.GetDownloadedLeaderboardEntry(entriesResultsResult.m_hSteamLeaderboardEntries, i, out Steamworks.LeaderboardEntry_t entry, userContexts, 2);

				var userName = Steamworks.SteamFriends.GetFriendPersonaName(entry.m_steamIDUser);
				// The low half goes through uint so a negative int does not sign-extend into the
				// high bits; [1, -1] gives 0x00000001FFFFFFFF.
				var basicContext = ((ulong)userContexts[0] << 32) | (ulong)(uint)userContexts[1];
				var leaderboardEntry = entry.ToLeaderboardEntry(entry.m_steamIDUser.ToString(), userName, basicContext);

				entries.Add(leaderboardEntry);

				if(entry.m_steamIDUser == currentUser)
				{
					// This is the position in the downloaded list, not the global rank, and it
					// stays null when the user is absent.
					localPlayerRank = (uint)i;
				}
			}

			var toReturnLeaderboard = new Leaderboard(leaderboardRef, entries.ToArray(), localPlayerRank);


			return new RetrieveLeaderboardResult(toReturnLeaderboard, new NoLimitOperationStatus());
		}

		/// <summary>
		/// Returns false for references that were not in the settings.
		/// </summary>
		private bool TryGetLeaderboardName(string leaderboardReference, out string? leaderboardName)
		{
			return _leaderboardStoreReference.TryGetValue(leaderboardReference, out leaderboardName);
		}
	}
}
