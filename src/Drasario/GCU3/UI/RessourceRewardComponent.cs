/*
 * Shows one currency reward as the currency type's icon plus a value animated by
 * DoubleTimelineAnimatedRewardUIComponent. Initialize stores the amount and multiplier that
 * StartAnimation later uses, so it must run first.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public class RessourceRewardComponent : MonoBehaviour
    {
        [SerializeField] private Image _rewardIcon;
        [SerializeField] private DoubleTimelineAnimatedRewardUIComponent _rewardValueAnimated;

        /// <summary>
        /// These stay at 0 and 1 if Initialize fails, so StartAnimation then animates a zero
        /// amount.
        /// </summary>
        private int _rewardAmount;
        private double _rewardMultiplier = 1;

        public DoubleTimelineAnimatedRewardUIComponent RewardValueAnimated => _rewardValueAnimated;

        public void Initialize(CurrencyReward reward, double rewardMultiplier)
        {
            CurrencyTypeDataSettings currencyTypeDataSettings = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataSettings>();

            // For an unknown currency, an error is logged and the icon, value and stored fields
            // are left untouched.
            if (!currencyTypeDataSettings.TryGetCurrencyType(reward.Currency.CurrencyTypeId, out CurrencyType currencyType))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Failed to retrieve Currency of id {reward.Currency.CurrencyTypeId}");

                return;
            }

            _rewardIcon.sprite = currencyType.Icon;
            // Shows the base credits until StartAnimation resets the value.
            _rewardValueAnimated.InitializeData(reward.Currency.Credits);
            _rewardAmount = reward.Currency.Credits;
            _rewardMultiplier = rewardMultiplier;
        }

        public void StartAnimation()
        {
            // The multiplier is set in Initialize, so the initial value is the base amount
            // scaled by that multiplier.
            _rewardValueAnimated.InitializeData(_rewardAmount * _rewardMultiplier);
            // For example, with an amount of 100 and a multiplier of 1.5, the value is set to 150
            // and StartAnimation receives 100.
            _rewardValueAnimated.StartAnimation(_rewardAmount);
        }
    }
}
