/*
 * Fills a fixed number of leaderboard rows around the local player's rank, for the leaderboard set
 * by the base panel's Init. FillLeaderboardItems first checks the base class buffer for the
 * leaderboard reference. Only on a miss does it call GetAroundPlayers, which gets store data from
 * GetAroundLeaderboard and pads it to exactly LeaderBoardElementsCount entries. The first entry
 * sets PlayerHasScore, which LeaderboardMenu reads after Init to choose which panel to show.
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
    public class LeaderboardAroundPlayerPanel : LeaderboardPanel
    {
        /// <summary>
        /// Editor-set row counts sent to the store around the player. Their sum, 11 by default, is
        /// also the count argument of the fallback request when the player is unranked.
        /// </summary>
        [SerializeField]
        private int _itemCountAbovePlayer = 6;
        [SerializeField]
        private int _itemCountBelowPlayer = 5;

        /// <summary>
        /// Set on each fill from the first entry, and left at its previous value when the entry
        /// list comes back empty.
        /// </summary>
        private bool _playerHasScore = false;
        public bool PlayerHasScore => _playerHasScore;

        protected override async Task<bool> FillLeaderboardItems()
        {
            List<LeaderboardEntry> retrievedEntries;
            // A miss leads to a store request. The result is buffered only when it has exactly
            // LeaderBoardElementsCount entries, so the empty list from a failed request is never
            // cached, while a padded list is.
            if (!TryGetLeaderboardEntriesFromBuffer(LeaderboardReference, out retrievedEntries))
            {
                retrievedEntries = await GetAroundPlayers();

                if(retrievedEntries.Count == LeaderBoardElementsCount)
                AddNewEntryToBuffer(LeaderboardReference, retrievedEntries);
            }

            //Set player has score.
            if (retrievedEntries.Count > 0)
            {
                var entry = retrievedEntries[0];
                // Padded entries carry an empty user id, so a list with no real row at index 0
                // reports no score. A real row also needs BasicContext to have a value.
                if (entry.User.Id == string.Empty || !entry.BasicContext.HasValue)
                    _playerHasScore = false;
                else
                    _playerHasScore = true;
            }

            // Fails when fewer items were instantiated than requested, when more items remain from
            // an earlier larger count, or when the request failed and gave an empty list.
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

        private async Task<List<LeaderboardEntry>> GetAroundPlayers()
        {
            Drasario.Store.Leaderboard.Leaderboard retrievedLeaderboard = new();
            List<LeaderboardEntry> leaderboardEntries = new();
            // Get the leaderboard.

            try
            {
                retrievedLeaderboard = await GetAroundLeaderboard();
            }
            catch (System.Exception e)
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>(this.GetType().Name,
                    "GetPodiumLeaderboard failed" + e);

                return leaderboardEntries;
            }

            // Worked example with 12 elements: no entries at all gives fake ranks 14 to 25, and
            // six real entries ending at rank 45 give fake ranks 46 to 51.
            int currentRankNumber = LeaderBoardElementsCount + 1; // We start high to be sure a player without entry have not the first or second rank. Else it could be a problem for the Buffer, because we do not know the last entry if we don't store these entries with the player a buffer value.
            for (int i = 0; i < LeaderBoardElementsCount; i++)
            {
                LeaderboardEntry entry;

                if (retrievedLeaderboard.Entries != null
                    && retrievedLeaderboard.Entries.Length > i)
                {
                    entry = retrievedLeaderboard.Entries[i];
                    // A real entry without a rank keeps the previous number, so later padding
                    // continues from the last known rank.
                    if (entry.Rank.HasValue)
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

        private async Task<Drasario.Store.Leaderboard.Leaderboard> GetAroundLeaderboard()
        {
            // Any exception thrown in this method is caught by GetAroundPlayers, which logs it and
            // returns an empty list.
            ILoginStoreService loginStoreService;
            if (!StoreSingleton.Instance.TryGetService<ILoginStoreService>(out loginStoreService))
            {
                throw new StoreNotInitializedException($"LeaderboardAroundPlayerPanel - There are no ILoginStoreService.");
            }

            if (!loginStoreService.IsLoggedIn)
            {
                throw new NotSignedInException();
            }

            ILeaderboardStoreService leaderboardStoreService;
            if (!StoreSingleton.Instance.TryGetService<ILeaderboardStoreService>(out leaderboardStoreService))
            {
                throw new StoreNotInitializedException($"LeaderboardAroundPlayerPanel - There are no ILeaderboardStoreService.");
            }

            RetrieveLeaderboardResult worldLeaderboardResult;

            try
            {
                // The below count is passed before the above count. When the store reports that
                // the local user has no rank, the request falls back to RetrieveLeaderboardAsync
                // with the element count and the sum of both counts, so rows are still shown.
                worldLeaderboardResult = await leaderboardStoreService.RetrieveLeaderboardAroundAsync(LeaderboardReference, (uint)_itemCountBelowPlayer, (uint)_itemCountAbovePlayer);
            }
            catch (LocalUserIsNotRankedException)
            {
                worldLeaderboardResult = await leaderboardStoreService.RetrieveLeaderboardAsync(LeaderboardReference, (uint)LeaderBoardElementsCount, (uint)((_itemCountAbovePlayer + _itemCountBelowPlayer)));
            }

            return worldLeaderboardResult.Leaderboard;
        }

    }
}
