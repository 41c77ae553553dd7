using Drasario.Core;
using Drasario.GCU3.Game;
using System;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Visitor ensuring that the rewards are capped
    /// </summary>
    public sealed class RewardCapExceedingEnsurerVisitor : IRewardVisitor
    {
        /// <summary>
        /// Total earned amount of reward, needs to be ensured with <see cref="RewardCapExceedingEnsurerVisitorParameters"/>
        /// </summary>
        public int TotalGainInReward => _totalGainInReward;

        /// <summary>
        /// The processed result from the <see cref="RewardCapExceedingEnsurerVisitor"/>
        /// </summary>
        public IReward? ProcessedRewardOutput => _processedRewardOutput;

        /// <summary>
        /// One instance keeps a running total, so use a new visitor per reward batch or the cap
        /// counts earlier gains.
        /// </summary>
        private RewardCapExceedingEnsurerVisitorParameters _parameters;

        /// <summary>
        /// Shared by the currency and engineer branches; one parameter set enables only one of
        /// them, since the other limit stays int.MaxValue.
        /// </summary>
        private int _totalGainInReward = 0;

        private IReward? _processedRewardOutput;

        /// <summary>
        /// Default constructor of <see cref="RewardCapExceedingEnsurerVisitor"/>
        /// </summary>
        /// <param name="parameters"> <see cref="RewardCapExceedingEnsurerVisitorParameters"/> </param>
        public RewardCapExceedingEnsurerVisitor(RewardCapExceedingEnsurerVisitorParameters parameters)
        {
            _parameters = parameters;
        }

        /// <inheritdoc/>
        public void Visit(CurrencyReward currencyReward)
        {
            // int.MaxValue means no cap, so the reward is passed through untouched.
            if (currencyReward.Currency.CurrencyTypeId == _parameters.CurrencyUidToEnsure && _parameters.MaxCurrencyAmount != int.MaxValue)
            {
                // Example: cap 100, already granted 80, reward 50: newAmount 130, over by 30, so
                // 20 is granted and the total becomes 100.
                int newAmount = currencyReward.Currency.Credits + _totalGainInReward;
                int diffFromLimit = Math.Max(newAmount - _parameters.MaxCurrencyAmount, 0);

                //Cap the reward to not exceed the limit
                int adjustedRewardGain = currencyReward.Currency.Credits - diffFromLimit;
                if (adjustedRewardGain > 0)
                {
                    _totalGainInReward += adjustedRewardGain;
                    _processedRewardOutput = new CurrencyReward(new GCU3Currency(adjustedRewardGain, currencyReward.Currency.CurrencyTypeId));
                }
                else
                {
                    // Null tells the list visit to drop this reward, since nothing is left under
                    // the cap.
                    _processedRewardOutput = null;
                }
            }
            else
            {
                _processedRewardOutput = currencyReward;
            }
        }

        /// <inheritdoc/>
        public void Visit(EngineerReward engineerReward)
        {
            if (_parameters.MaxEngineerAmount != int.MaxValue)
            {
                // Same as currency: cap 3, total 2, reward 4 gives 4 - 3 = 1 engineer.
                int newAmount = engineerReward.Amount + _totalGainInReward;
                int diffFromLimit = Math.Max(newAmount - _parameters.MaxEngineerAmount, 0);

                //Cap the reward to not exceed the limit
                int adjustedRewardGain = engineerReward.Amount - diffFromLimit;
                if (adjustedRewardGain > 0)
                {
                    _totalGainInReward += adjustedRewardGain;
                    _processedRewardOutput = new EngineerReward(adjustedRewardGain);
                }
                else
                {
                    _processedRewardOutput = null;
                }
            }
            else
            {
                _processedRewardOutput = engineerReward;
            }
        }

        /// <inheritdoc/>
        public void Visit(VehicleModelReward vehicleModelReward)
        {
            _processedRewardOutput = vehicleModelReward;
        }

        /// <inheritdoc/>
        public void Visit(ListReward listReward)
        {
            // A fresh list is built, so the input list is never modified; children capped to
            // nothing are left out.
            ListReward rewardOutput = new ListReward();
            foreach (IReward reward in listReward.Rewards)
            {
                reward.Accept(this);
                if (_processedRewardOutput != null)
                {
                    rewardOutput.Rewards.Add(_processedRewardOutput);
                }
            }

            _processedRewardOutput = rewardOutput;
        }

        /// <inheritdoc/>
        public void Visit(VehiclePartReward vehiclePartReward)
        {
            _processedRewardOutput = vehiclePartReward;
        }

        /// <inheritdoc/>
        public void Visit(VehiclePaintReward vehiclePaintReward)
        {
            _processedRewardOutput = vehiclePaintReward;
        }
    }

    /// <summary>
    /// Parameters for the <see cref="RewardCapExceedingEnsurerVisitor"/>
    /// </summary>
    public class RewardCapExceedingEnsurerVisitorParameters
    {
        /// <summary>
        /// The currency to ensure
        /// </summary>
        public UniqueId CurrencyUidToEnsure => _currencyUidToEnsure;

        /// <summary>
        /// <inheritdoc cref="RewardCapExceedingEnsurerVisitorParameters"/>
        /// </summary>
        public int MaxCurrencyAmount => _maxCurrencyAmount;

        /// <summary>
        /// <inheritdoc cref="RewardCapExceedingEnsurerVisitorParameters"/>
        /// </summary>
        public int MaxEngineerAmount => _maxEngineerAmount;

        /// <summary>
        /// Stays Invalid under the engineer constructor, so currency rewards are then never matched
        /// and never capped.
        /// </summary>
        private UniqueId _currencyUidToEnsure = UniqueId.Invalid;

        private int _maxCurrencyAmount = int.MaxValue;

        private int _maxEngineerAmount = int.MaxValue;

        /// <summary>
        /// Default constructor for currency reward
        /// </summary>
        /// <param name="currencyUidToEnsure"> The currency to ensure </param>
        /// <param name="maxCurrencyAmount"> The amount in which we cap the total rewards given </param>
        public RewardCapExceedingEnsurerVisitorParameters(UniqueId currencyUidToEnsure, int maxCurrencyAmount)
        {
            _currencyUidToEnsure = currencyUidToEnsure;
            _maxCurrencyAmount = maxCurrencyAmount;
        }

        /// <summary>
        /// Default constructor for engineer reward
        /// </summary>
        /// <param name="maxEngineerAmount"> The amount in which we cap the total rewards given </param>
        public RewardCapExceedingEnsurerVisitorParameters(int maxEngineerAmount)
        {
            _maxEngineerAmount = maxEngineerAmount;
        }
    }
}
