/*
 * Fills the end-of-race leaderboard with one row widget per racer and keeps those rows matching
 * the score module's leaderboard. Rows are spawned empty exactly once, by Start or Initialize,
 * whichever runs first, guarded by _itemCreated. Initialize looks up the IScoreModule of the
 * current game mode, copies leaderboard entries into rows by index and subscribes to
 * ScoreAfterEndAssigned. Each later score update refreshes that racer's row, then re-copies any
 * row whose racer no longer matches the leaderboard entry at the same index.
 */
using System;
using System.Collections.Generic;
using Drasario.CoreUI;
using Drasario.Game.Leaderboard;
using Drasario.GCU3.Game;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.Race.UI
{
    /// <summary>
    /// Creates and updates all <see cref="EndRaceLeaderboardItem"/> according to the corresponding <see cref="IScoreModule"/>.
    /// </summary>
    public sealed class EndRaceLeaderboardUI : MonoBehaviour
    {
        [SerializeField]
        private EndRaceLeaderboardItem _itemPrefab = null;

        [SerializeField]
        private RectTransform _itemsParent = null;
        
        /// <summary>
        /// Rows in spawn order, where row i shows leaderboard entry i; the list is cleared and set
        /// to null in OnDestroy.
        /// </summary>
        private List<EndRaceLeaderboardItem> _itemUIList = new List<EndRaceLeaderboardItem>();
        
        /// <summary>
        /// Set by whichever of Start or Initialize runs first, so the rows are instantiated only
        /// once.
        /// </summary>
        private bool _itemCreated = false;

        /// <summary>
        /// The current <see cref="IScoreModule"/>. 
        /// </summary>
        private IScoreModule _scoreModule = null;
        
        
        private void OnDestroy()
        {
            if (_scoreModule != null)
            {
                // Unsubscribing stops the score module from calling back into this destroyed
                // component.
                _scoreModule.ScoreAfterEndAssigned -= OnScoreAfterEndAssigned;
                _scoreModule = null;
            }
            
            if (_itemUIList != null)
            {
                _itemUIList.Clear();
                _itemUIList = null;
            }
        }
        
        /// <summary>
        /// The <see cref="IScoreModule"/> can only be verified after all other components are loaded. As a result, this step cannot be performed in Awake.
        /// </summary>
        private void Start()
        {
            if (_itemCreated) return;
            CreateItems();
            _itemCreated = true;
        }

        /// <summary>
        /// Initialize all <see cref="EndRaceLeaderboardItem"/> UI with the current <see cref="ILeaderboard"/>.
        /// </summary>
        public void Initialize()
        {
            // Check if the scene contains an IScoreModule
            bool hasFetch = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>
                .Instance
                .CurrentGameMode
                .TryGetFirstModuleOfType(out _scoreModule);           
            
            // Without a score module or a leaderboard, nothing is filled or subscribed and the
            // rows keep their empty state.
            if (!hasFetch || _scoreModule.Leaderboard == null)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, "No [IScoreModule] in this gamemode ! Can't initialize...");
                return;
            }
            
            // math.min count doesn't throw anything if index out of bounds
            if (!_itemCreated)
            {
                CreateItems();
                _itemCreated = true;
            }
            
            // Only the first min(entries, rows) rows are filled; for example, 8 racers and 5
            // entries fill rows 0 to 4 and leave rows 5 to 7 empty.
            int count = Math.Min(_scoreModule.Leaderboard.GetItemCount(), _itemUIList.Count);
            for (int i = 0; i < count; i++)
            {
                Item item = _scoreModule.Leaderboard.GetItemAt(i);
                _itemUIList[i].Initialize(item);
            }
            
            // Subscribed after the rows hold their first data, so later updates refresh already
            // filled rows.
            _scoreModule.ScoreAfterEndAssigned += OnScoreAfterEndAssigned;
        }
        
        /// <summary>
        /// Creates an empty <see cref="EndRaceLeaderboardItem"/> for each racer.
        /// </summary>
        private void CreateItems()
        {
            // One row per racer, whatever the leaderboard size; each row starts empty until
            // Initialize or a score update fills it.
            int itemNumber = GCU3RaceModeHelpers.GetRacersCount();
            for (int i = 0; i < itemNumber; i++)
            {
                var spawnedItem = Instantiate(_itemPrefab);
                // Passing false for worldPositionStays makes the row take its layout from
                // _itemsParent instead of keeping its prefab position.
                spawnedItem.GetComponent<RectTransform>().SetParent(_itemsParent, false);
                spawnedItem.SetEmpty();
                _itemUIList.Add(spawnedItem);
            }
        }
        
        /// <summary>
        /// Looks up both the racer's leaderboard entry and its row; if either is missing, nothing
        /// changes. Otherwise the row is refreshed, and then every row is checked against
        /// leaderboard order because the new score may have moved racers.
        /// </summary>
        private void OnScoreAfterEndAssigned(Drasario.Racing.Racer.IRacer racer)
        {
            int racerId = racer.Id;
            Item retrievedItem = RetrieveItemWithRacerId(racerId);
            if (retrievedItem == null) return;
            
            EndRaceLeaderboardItem itemUIToUpdate = RetrieveItemUIWithRacerId(racerId);
            if (itemUIToUpdate == null) return;
            
            itemUIToUpdate.Initialize(retrievedItem);
            SortLeaderboardUIItems();
        }
        
        private Item RetrieveItemWithRacerId(int racerId)
        {
            // Entries are matched by the integer stored under the leaderboard's racer key; if no
            // entry matches, the method returns null.
            string racerKey = _scoreModule.Leaderboard.GetRacerKey();
            int count = _scoreModule.Leaderboard.GetItemCount();
            for (int i = 0; i < count; i++)
            {
                Item retrievedItem = _scoreModule.Leaderboard.GetItemAt(i);
                if ((int)retrievedItem.GetField(racerKey) == racerId)
                    return retrievedItem;
            }
            
            return null;
        }

        private EndRaceLeaderboardItem RetrieveItemUIWithRacerId(int racerId)
        {
            int count = _itemUIList.Count;
            for (int i = 0; i < count; i++)
            {
                EndRaceLeaderboardItem itemUI = _itemUIList[i];
                // Null rows are skipped, not matched.
                if (itemUI == null) continue;
                if (itemUI.RacerId == racerId)
                    return itemUI;
            }
            
            return null;
        }
        
        /// <summary>
        /// Rows are never moved in the hierarchy. Instead, each row i whose racer differs from
        /// leaderboard entry i is re-initialized with that entry; for example, if the racers at
        /// places 0 and 1 swap, both rows 0 and 1 are rewritten. Rows past the entry count are left
        /// as they are.
        /// </summary>
        private void SortLeaderboardUIItems()
        {
            for (int i = 0; i < _itemUIList.Count; i++)
            {
                EndRaceLeaderboardItem itemUI = _itemUIList[i];
                if (i < _scoreModule.Leaderboard.GetItemCount() && !IsUIConsistentWithData(itemUI, i))
                {
                    itemUI.Initialize(_scoreModule.Leaderboard.GetItemAt(i));
                }
            }
        }

        private bool IsUIConsistentWithData(EndRaceLeaderboardItem item, int leaderboardNumber)
        {
            // Compares the row's racer with the value stored under the "racerId" field of entry
            // leaderboardNumber.
            return (int)_scoreModule.Leaderboard.GetItemAt(leaderboardNumber).GetField("racerId") == item.RacerId;
        }
        
    }
}
