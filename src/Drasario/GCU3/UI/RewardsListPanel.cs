/*
 * Turns a reward list into an ordered display list and fills a pool of RewardPanel instances from
 * it. Main currency rewards come first, fused by the helper. All resource rewards follow, fused
 * and wrapped in a single ListReward so they take one tile. The remaining rewards come last. The
 * pool only grows: missing panels are instantiated under the container, existing ones are reused,
 * and any beyond the reward count are hidden.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RewardsListPanel : MonoBehaviour
    {
        [SerializeField] private RectTransform _gameObjectsContainer;
        [SerializeField] private RewardPanel _rewardPanelPrefab;

        /// <summary>
        /// Pool of created panels; it is never shrunk except when cleared on destroy.
        /// </summary>
        private List<RewardPanel> _gameObjectsList = new();

        public void Initialize(in IReadOnlyList<IReward> rewardsList)
        {
            GCU3RewardHelper.SplitRewards(rewardsList, out var otherRewards);

            var finalList = new List<IReward>();
            // otherRewards is passed by ref, so each Extract call can change the working list that
            // later steps read.
            GCU3RewardHelper.ExtractMainCurrencyRewards(ref otherRewards, out var mainCurrencyRewards);

            if (mainCurrencyRewards.Count > 0)
            {
                finalList.AddRange(
                    new List<IReward>(GCU3RewardHelper.FuseCurrencyRewards(mainCurrencyRewards)));
            }

            GCU3RewardHelper.ExtractResourceRewards(ref otherRewards, out var resourceRewards);

            if (resourceRewards.Count > 0)
            {
                // One ListReward entry means all resource rewards share a single panel.
                finalList.Add(new ListReward(
                    new List<IReward>(GCU3RewardHelper.FuseCurrencyRewards(resourceRewards))));
            }

            finalList.AddRange(otherRewards);

            var rewardCount = finalList.Count;
            // Captured before new panels are created; new panels are all in use, so the hide loop
            // below only needs the older ones.
            var panelCount = _gameObjectsList.Count;

            // Initialize game tiles.
            CreateNeededGameObjects(in rewardCount);

            for (var i = 0; i < rewardCount; i++)
            {
                var reward = finalList[i];
                var instance = _gameObjectsList[i];
                instance.gameObject.SetActive(true);
                // The panel receives the reward object itself, including the wrapped resource
                // list.
                instance.Initialize(in reward);
            }

            // Hide not used objects
            for (var i = rewardCount; i < panelCount; i++)
            {
                _gameObjectsList[i]?.gameObject.SetActive(false);
            }
        }

        public void HideGameObjects()
        {
            var itemsCount = _gameObjectsList.Count;

            for (var i = 0; i < itemsCount; i++)
            {
                _gameObjectsList[i]?.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Creates only the shortfall: with 3 panels and 5 rewards, two are instantiated.
        /// </summary>
        private void CreateNeededGameObjects(in int datasCount)
        {
            // Fill With Objects
            for (var i = _gameObjectsList.Count; i < datasCount; i++)
            {
                CreateNewGameObject();
            }
        }

        private RewardPanel CreateNewGameObject()
        {
            if (_rewardPanelPrefab == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(
                    "GameObjectPrefab is null ! Can't fill with new Objects.");
                return null;
            }

            var newGameObject = Instantiate(_rewardPanelPrefab);
            // worldPositionStays false keeps the prefab's local layout values under the container.
            newGameObject.transform.SetParent(_gameObjectsContainer, false);

            _gameObjectsList.Add(newGameObject);
            return newGameObject;
        }

        #region Monobehavior Methods

        private void OnDestroy()
        {
            if (_gameObjectsList == null)
            {
                return;
            }

            // Clearing the list drops the references but does not destroy the instantiated panels.
            _gameObjectsList.Clear();
            _gameObjectsList = null;
        }

        #endregion
    }
}
