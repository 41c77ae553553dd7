/*
 * Shows resource-type currency rewards on preconfigured per-currency panels, pairing each initial
 * reward with the final reward at the same position. The multiplied amount is the initial amount
 * times the multiplier, rounded, when both amounts match; otherwise it is the final amount. For
 * example, 100 and 100 at 1.5 give 150, while 100 and 180 give 180. Initialize shows or hides the
 * whole object according to that matching and always hides multiplier labels. MultiplyResources
 * later starts each panel's timeline.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using TMPro;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.UI
{
    public sealed class RewardPanelResources : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _text;
        /// <summary>
        /// Each entry serves one currency type; the first entry whose CurrencyTypeId matches a
        /// reward is the one filled.
        /// </summary>
        [SerializeField] private List<SimpleResourcePanel> _resourcePanels = new();
        /// <summary>
        /// Passed to each panel; false makes the panel block its value updates.
        /// </summary>
        [SerializeField] private bool _animateValues;

        public void Initialize(in IReward initialReward, in IReward finalReward, float multiplier = 1f)
        {
            var success = TryInitializeIReward(in initialReward, in finalReward, multiplier);
            // A false result hides the whole object even if some panels were already filled during
            // recursion.
            gameObject.SetActive(success);

            var itemsCount = _resourcePanels.Count;
            for (var i = 0; i < itemsCount; i++)
            {
                // Runs on every Initialize, so multiplier labels start hidden whatever the
                // outcome.
                _resourcePanels[i]?.HideMultiplier();
            }
        }

        public void MultiplyResources()
        {
            var itemsCount = _resourcePanels.Count;
            for (var i = 0; i < itemsCount; i++)
            {
                _resourcePanels[i]?.MultiplyResources();
            }
        }

        private bool TryInitializeIReward(in IReward initialReward, in IReward finalReward, float multiplier)
        {
            // Both rewards must be the same kind; mixed kinds or any other reward type return
            // false.
            if (initialReward is ListReward initialListReward &&
                finalReward is ListReward finalListReward)
            {
                return TryInitializeListReward(initialListReward, finalListReward, multiplier);
            }

            if (initialReward is CurrencyReward initialCurrencyReward &&
                finalReward is CurrencyReward finalCurrencyReward)
            {
                return TryInitializeCurrencyReward(initialCurrencyReward, finalCurrencyReward, multiplier);
            }

            return false;
        }

        private bool TryInitializeListReward(in ListReward initialListReward, in ListReward finalListReward,
            float multiplier)
        {
            var currencyTypeDataSettings = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            // Clears panels left visible by a previous call before the new rewards are applied.
            HideAllPanels();

            var initialRewards = initialListReward.Rewards;
            var finalRewards = finalListReward.Rewards;

            return InitializeRecursive(initialRewards, finalRewards, multiplier, currencyTypeDataSettings);
        }

        private bool TryInitializeCurrencyReward(in CurrencyReward initialCurrencyReward,
            in CurrencyReward finalCurrencyReward, float multiplier)
        {
            var currencyTypeDataSettings = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            HideAllPanels();

            // Only the initial reward's currency type is checked, and that type alone chooses the
            // panel.
            if (!currencyTypeDataSettings.IsCurrencyResource(initialCurrencyReward.Currency.CurrencyTypeId))
            {
                return false;
            }

            var initialValue = initialCurrencyReward.Currency.Credits;
            var finalValue = finalCurrencyReward.Currency.Credits;

            var multipliedValue = initialValue == finalValue
                ? Mathf.RoundToInt(multiplier * initialValue)
                : finalValue;

            // Returns false when no panel is set up for this currency type.
            return InitializePanel(initialCurrencyReward.Currency.CurrencyTypeId, initialValue, multipliedValue,
                multiplier);
        }

        private void HideAllPanels()
        {
            var count = _resourcePanels.Count;

            for (var i = 0; i < count; i++)
            {
                _resourcePanels[i]?.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Activates the whole object before searching, so it stays active even if no panel
        /// matches.
        /// </summary>
        private bool InitializePanel(UniqueId currencyTypeId, int value, int multipliedValue, float multiplier)
        {
            gameObject.SetActive(true);

            var count = _resourcePanels.Count;
            for (var i = 0; i < count; i++)
            {
                var resourcePanel = _resourcePanels[i];
                if (resourcePanel.CurrencyTypeId != currencyTypeId)
                {
                    continue;
                }

                resourcePanel.gameObject.SetActive(true);
                resourcePanel.Initialize(value, multipliedValue, multiplier, _animateValues);
                return true;
            }

            return false;
        }

        private bool InitializeRecursive(in IReadOnlyList<IReward> initialRewards,
            in IReadOnlyList<IReward> finalRewards, float multiplier,
            CurrencyTypeDataSettings currencyTypeDataSettings)
        {
            var count = initialRewards.Count;
            // An empty list logs an error and fails; for a nested list the failure is ignored by
            // the caller below.
            if (count <= 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Incorrect Reward with empty RewardList");
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                var initialListReward = initialRewards[i] as ListReward;
                // Indexes finalRewards with the initial list's count, so the final list needs at
                // least as many entries.
                var finalListReward = finalRewards[i] as ListReward;

                if (initialListReward != null && finalListReward != null)
                {
                    var initialRewards1 = initialListReward.Rewards;
                    var finaRewards = finalListReward.Rewards;

                    // The nested result is discarded; processing goes on with the next sibling.
                    InitializeRecursive(initialRewards1, finaRewards, multiplier, currencyTypeDataSettings);
                    continue;
                }

                CurrencyReward initialCurrencyReward;
                // Any entry at this level that is not a resource-type currency reward aborts the
                // whole walk with false.
                if ((initialCurrencyReward = initialRewards[i] as CurrencyReward) == null ||
                    !currencyTypeDataSettings.IsCurrencyResource(initialCurrencyReward.Currency.CurrencyTypeId))
                {
                    return false;
                }

                CurrencyReward finalCurrencyReward;
                if ((finalCurrencyReward = finalRewards[i] as CurrencyReward) == null ||
                    !currencyTypeDataSettings.IsCurrencyResource(finalCurrencyReward.Currency.CurrencyTypeId))
                {
                    return false;
                }

                var initialValue = initialCurrencyReward.Currency.Credits;
                var finalValue = finalCurrencyReward.Currency.Credits;

                var multipliedValue = initialValue == finalValue
                    ? Mathf.RoundToInt(multiplier * initialValue)
                    : finalValue;

                // The return value is ignored, so a currency with no matching panel does not fail.
                // Two rewards of one type fill the same panel, and the later one wins.
                InitializePanel(initialCurrencyReward.Currency.CurrencyTypeId, initialValue, multipliedValue, multiplier);
            }

            return true;
        }
    }
}
