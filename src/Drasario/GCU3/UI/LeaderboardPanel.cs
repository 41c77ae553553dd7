/*
 * Base for a leaderboard panel that keeps a pool of row items under a parent transform and a
 * per-identifier cache of complete entry lists. Init stores the prefab, row count and leaderboard
 * reference, tops up the pool by instantiation, and returns the result of the subclass's
 * FillLeaderboardItems. Subclasses read the cache through TryGetLeaderboardEntriesFromBuffer and
 * write to it through AddNewEntryToBuffer, and ClearBuffer empties it for every identifier.
 */
using Drasario.Common;
using Drasario.Store.Leaderboard;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public abstract class LeaderboardPanel : MonoBehaviour
    {
        [SerializeField]
        private RectTransform _itemsParent;
        [SerializeField]
        private List<LeaderboardItem> _leaderboardItemList = new List<LeaderboardItem>();

        public List<LeaderboardItem> LeaderboardItems => _leaderboardItemList;

        /// <summary>
        /// Overwritten by every Init; the 12 holds only until the first call.
        /// </summary>
        private int _leaderBoardElementsCount = 12;
        protected int LeaderBoardElementsCount => _leaderBoardElementsCount;

        private GameObject _leaderboardItemLoadedRef;

        private string _leaderboardReference = string.Empty;
        protected string LeaderboardReference => _leaderboardReference;

        // Dictionary containing leaderboards already sorted.
        // The key is the leaderboard identifier and the value is the entries needed to populate the leaderboard.
        // Only complete lists of entries are stored.
        private Dictionary<string, List<LeaderboardEntry>> _leaderboardEntriesBuffer = new Dictionary<string, List<LeaderboardEntry>>();
        protected Dictionary<string, List<LeaderboardEntry>> LeaderboardEntriesBuffer => _leaderboardEntriesBuffer;

        public async Task<bool> Init(GameObject leaderboardItemLoadedRef, int leaderBoardElementsCount, string leaderboardReference)
        {
            _leaderboardItemLoadedRef = leaderboardItemLoadedRef;
            _leaderBoardElementsCount = leaderBoardElementsCount;
            _leaderboardReference = leaderboardReference;

            // Items are only added, never removed, so after an Init with a smaller count the pool
            // stays larger and the subclass count check fails.
            if (_leaderboardItemList.Count < _leaderBoardElementsCount)
                InstantiateLeaderboardsItem();

            return await FillLeaderboardItems();
        }

        protected abstract Task<bool> FillLeaderboardItems();

        /// <summary>
        /// Drops the references to pooled items and cached entries when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_leaderboardItemList != null)
            {
                _leaderboardItemList.Clear();
                _leaderboardItemList = null;
            }

            if (_leaderboardEntriesBuffer != null)
            {
                _leaderboardEntriesBuffer.Clear();
                _leaderboardEntriesBuffer = null;
            }
        }

        public void ClearBuffer()
        {
            _leaderboardEntriesBuffer.Clear();
        }

        private void InstantiateLeaderboardsItem()
        {
            for (int i = _leaderboardItemList.Count; i < _leaderBoardElementsCount; i++)
            {
                // Each instance is parented to _itemsParent. One without a LeaderboardItem
                // component is destroyed and not replaced, leaving the pool short and making the
                // fill fail.
                var leaderboardItemInstantiated = Instantiate(_leaderboardItemLoadedRef, _itemsParent);

                LeaderboardItem lbItem = leaderboardItemInstantiated.GetComponent<LeaderboardItem>();

                if (lbItem != null)
                {
                    _leaderboardItemList.Add(lbItem);
                }
                else
                {
                    IDrasarioLogger.LogError<GCU3Tags.UI>("LeaderboardItem component not found on instantiated object.");
                    Destroy(leaderboardItemInstantiated);
                }
            }
        }

        protected bool TryGetLeaderboardEntriesFromBuffer(string leaderboardIdentifier, out List<LeaderboardEntry> entries)
        {
            return _leaderboardEntriesBuffer.TryGetValue(leaderboardIdentifier, out entries);
        }

        protected void AddNewEntryToBuffer(string leaderboardIdentifier, List<LeaderboardEntry> entries)
        {
            // Dictionary.Add throws on an existing key, so the subclasses add only after a buffer
            // miss for the same identifier.
            _leaderboardEntriesBuffer.Add(leaderboardIdentifier, entries);
        }
    }
}
