using Drasario.Core;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes;
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Visitor multiplying the passed rewards
    /// </summary>
    public sealed class RewardMultiplierVisitor : IRewardVisitor
    {
        /// <summary>
        /// The flag used for passive <see cref="ValueModifier"/>s linked to race end rewards
        /// </summary>
        public const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        /// <summary>
        /// The resulting multiplied <see cref="IReward"/>
        /// </summary>
        public IReward MultipliedRewardOutput => _multipliedRewardOutput;

        private RewardMultiplierVisitorParameters _parameters;
        private IReward _multipliedRewardOutput;

        /// <summary>
        /// Default constructor of <see cref="RewardMultiplierVisitor"/>
        /// </summary>
        /// <param name="parameters"> The <see cref="RewardMultiplierVisitorParameters"/> </param>
        public RewardMultiplierVisitor(RewardMultiplierVisitorParameters parameters)
        {
            _parameters = parameters;
        }

        /// <inheritdoc/>
        public void Visit(CurrencyReward currencyReward)
        {
            GCU3Currency currency = currencyReward.Currency;
            int multipliedCredits = currency.Credits;

            // Apply race rewards drive multiplier
            if (currency.CurrencyTypeId == _parameters.CurrencyTypeDataMapper.StructureUid
                || currency.CurrencyTypeId == _parameters.CurrencyTypeDataMapper.ElectronicsUid
                || currency.CurrencyTypeId == _parameters.CurrencyTypeDataMapper.ComponentsUid)
            {
                // Only these three currency types scale with drive rating; e.g. 125 credits × 1.5
                // = 187.5, rounded by Mathf.RoundToInt to 188.
                multipliedCredits = Mathf.RoundToInt((float)(currency.Credits * _parameters.DriveRatingMultiplier));
            }

            // Apply passives
            Tuple<string, UniqueId> passiveTuple = new Tuple<string, UniqueId>(END_RACE_REWARDS_PASSIVE_FLAG, currency.CurrencyTypeId);
            // Passives are given the already drive-scaled amount, and their result is added to it
            // rather than multiplied.
            int multiplierFromPassives = _parameters.PassivesGamemodeModule.GetValueModifierToApply(multipliedCredits, passiveTuple);
            multipliedCredits += multiplierFromPassives;

            _multipliedRewardOutput = new CurrencyReward(new GCU3Currency(multipliedCredits, currency.CurrencyTypeId));
        }

        /// <inheritdoc/>
        public void Visit(EngineerReward staffReward)
        {
            _multipliedRewardOutput = staffReward;
        }

        /// <inheritdoc/>
        public void Visit(VehicleModelReward vehicleModelReward)
        {
            // A new reward is made, but it shares the same VehicleConfiguration instance.
            _multipliedRewardOutput = new VehicleModelReward(vehicleModelReward.VehicleConfiguration);
        }

        /// <inheritdoc/>
        public void Visit(ListReward listReward)
        {
            // Children are rebuilt in order into a new list; nested lists are multiplied
            // recursively.
            ListReward multipliedListReward = new ListReward();
            foreach (IReward reward in listReward.Rewards)
            {
                reward.Accept(this);
                multipliedListReward.Rewards.Add(_multipliedRewardOutput);
            }
            _multipliedRewardOutput = multipliedListReward;
        }

        /// <inheritdoc/>
        public void Visit(VehiclePartReward vehiclePartReward)
        {
            _multipliedRewardOutput = vehiclePartReward;
        }

        /// <inheritdoc/>
        public void Visit(VehiclePaintReward vehiclePaintReward)
        {
            _multipliedRewardOutput = vehiclePaintReward;
        }
    }

    /// <summary>
    /// Parameters for the <see cref="RewardMultiplierVisitor"/>
    /// </summary>
    public class RewardMultiplierVisitorParameters
    {
        /// <summary>
        /// Multiplier from the drive rating applied to the race rewards.
        /// </summary>
        public double DriveRatingMultiplier => _driveRatingMultiplier;

        /// <summary>
        /// <inheritdoc cref="PassivesGamemodeModule"/>
        /// </summary>
        public PassivesGamemodeModule PassivesGamemodeModule => _passivesGamemodeModule;

        /// <summary>
        /// <inheritdoc cref="CurrencyTypeDataMapper"/>
        /// </summary>
        public CurrencyTypeDataMapper CurrencyTypeDataMapper => _currencyTypeDataMapper;

        private double _driveRatingMultiplier;

        private PassivesGamemodeModule _passivesGamemodeModule;

        private CurrencyTypeDataMapper _currencyTypeDataMapper;

        /// <summary>
        /// <inheritdoc cref="RewardMultiplierVisitorParameters"/>
        /// </summary>
        /// <param name="driveRatingMultiplier"> <inheritdoc cref="DriveRatingMultiplier"/> </param>
        /// <param name="passivesGamemodeModule"> <inheritdoc cref="PassivesGamemodeModule"/> </param>
        /// <param name="currencyTypeDataMapper"> <inheritdoc cref="CurrencyTypeDataMapper"/> </param>
        public RewardMultiplierVisitorParameters(double driveRatingMultiplier, PassivesGamemodeModule passivesGamemodeModule, CurrencyTypeDataMapper currencyTypeDataMapper)
        {
            _driveRatingMultiplier = driveRatingMultiplier;
            _passivesGamemodeModule = passivesGamemodeModule;
            _currencyTypeDataMapper = currencyTypeDataMapper;
        }
    }
}
