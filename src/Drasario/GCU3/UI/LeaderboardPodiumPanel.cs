/*
 * Fills the panel with the top rows of a leaderboard. FillLeaderboardItems reuses a cached entry
 * list when one exists for the current reference. Otherwise it calls GetPodiumPlayers, which
 * fetches store data through GetPodiumLeaderboard and pads it with empty-user entries to exactly
 * LeaderBoardElementsCount rows. Each entry then initializes the item at the same index and
 * activates it.
 */
using Drasario.Common;
using Drasario.Store.Leaderboard;
using Drasario.Store.Leaderboard.Exceptions;
using Drasario.StoreCommon;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public class LeaderboardPodiumPanel : LeaderboardPanel
    {
        protected override async Task<bool> FillLeaderboardItems()
        {
            // We check if the rank is already filled, so we don't call the API if not necessary.
            List<LeaderboardEntry> retrievedEntries;
            if (!TryGetLeaderboardEntriesFromBuffer(LeaderboardReference, out retrievedEntries))
            {
                retrievedEntries = await GetPodiumPlayers();

                // Only complete lists are cached, so the empty list from a failed request is not.
                if(retrievedEntries.Count == LeaderBoardElementsCount)
                    AddNewEntryToBuffer(LeaderboardReference, retrievedEntries);
            }

            // Rejects a pool whose size differs from the requested count, or an entry list of the
            // wrong length, before indexing both by position.
            if (LeaderboardItems.Count != LeaderBoardElementsCount || retrievedEntries.Count != LeaderboardItems.Count)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("There is a problem in the leaderboard creation ! " +
                    $"The entries count [{retrievedEntries.Count}] should be equal to the items count [{LeaderboardItems.Count}]... Please investigate.");
                return false;
            }

            for (int i = 0; i < LeaderBoardElementsCount; i++)
            {
                var entry = retrievedEntries[i];
                var lbItem = LeaderboardItems[i];
                lbItem.Initialize(entry);
                lbItem.gameObject.SetActive(true);
            }
            return true;
        }

        private async Task<List<LeaderboardEntry>> GetPodiumPlayers()
        {
            Drasario.Store.Leaderboard.Leaderboard retrievedLeaderboard = new();
            List<LeaderboardEntry> leaderboardEntries = new();
            // Get the leaderboard.

            try
            {
                retrievedLeaderboard = await GetPodiumLeaderboard();
            }
            catch (System.Exception e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>(this.GetType().Name,
                    "GetPodiumLeaderboard failed" + e);

                // Store errors, including a missing service or a signed-out user, give an empty
                // list, which makes the fill return false.
                return leaderboardEntries;
            }

            // Padding continues after the last real rank. With 12 elements and three real entries
            // ranked 1 to 3, the fakes get ranks 4 to 12; with no real entries they get 0 to 11.
            int currentRankNumber = -1;
            for (int i = 0; i < LeaderBoardElementsCount; i++)
            {
                LeaderboardEntry entry;

                if (retrievedLeaderboard.Entries != null
                    && retrievedLeaderboard.Entries.Length > i)
                {
                    entry = retrievedLeaderboard.Entries[i];
                    // An entry without a rank leaves the running number unchanged, so following
                    // fakes number on from the last known rank.
                    if(entry.Rank.HasValue)
                    {
                        currentRankNumber = (int)entry.Rank.Value;
                    }
                }

                // else create fake leaderboard entry.
                else
                {
                    currentRankNumber++;

                    entry = new LeaderboardEntry(
                        user: new User(string.Empty, string.Empty), // intialize empty user
                        rank: (uint?)currentRankNumber, // put the current rank number
                        value: 0); // leave at 0

                }
                leaderboardEntries.Add(entry);
            }
            return leaderboardEntries;
        }

        private async Task<Drasario.Store.Leaderboard.Leaderboard> GetPodiumLeaderboard()
        {
            ILoginStoreService loginStoreService;
            if (!StoreSingleton.Instance.TryGetService<ILoginStoreService>(out loginStoreService))
            {
                throw new StoreNotInitializedException($"LeaderboardPodiumPanel - There are no ILoginStoreService.");
            }

            // Only checks the login state; LeaderboardMenu does any sign-in before initializing
            // the panels.
            if (!loginStoreService.IsLoggedIn)
            {
                throw new NotSignedInException();
            }

            ILeaderboardStoreService leaderboardStoreService;
            if (!StoreSingleton.Instance.TryGetService<ILeaderboardStoreService>(out leaderboardStoreService))
            {
                throw new StoreNotInitializedException($"LeaderboardPodiumPanel - There are no ILeaderboardStoreService.");
            }

            // Requests with 0 and the element count as its two numeric arguments, the same count
            // the padding loop then fills up to.
            var worldLeaderboardResult = await leaderboardStoreService.RetrieveLeaderboardAsync(LeaderboardReference, 0, (uint)LeaderBoardElementsCount);

            return worldLeaderboardResult.Leaderboard;
        }
    }
}
