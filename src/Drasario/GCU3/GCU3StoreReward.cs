/*
 * Inspector-configured DLC reward asset that supplies the three IStoreReward members. Its Reward
 * getter assembles a new ListReward on every read from the serialized model, currency and engineer
 * settings.
 */
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.StoreContent;

using UnityEngine;

namespace Drasario.GCU3
{
    [System.Serializable]
    [UseVisualElements]
    public class GCU3StoreReward : IStoreReward
    {
        [SerializeField, DLCIdentifierGUID]
        private DrasarioGUID _dlcIdentifier;
        
        public override DrasarioGUID DLCIdentifier => _dlcIdentifier;

        [SerializeField] 
        private LocalizedString _rewardLocalizedString;
        
        public override LocalizedString RewardLocalizedString => _rewardLocalizedString;
        
        [SerializeField, Tooltip("Amount of currency obtained on DLC buy")]
        private List<GCU3Currency> _currencyRewards = new List<GCU3Currency>();
        
        [SerializeField]
        private List<VehicleConfiguration> _modelRewards;

        [SerializeField] 
        private int engineersReward;

        public override IReward Reward
        {
            get
            {
                // The combined list holds vehicle models first, then one entry per currency, then
                // at most one engineer reward.
                List<IReward> rewards = new List<IReward>();

                foreach (var modelReward in _modelRewards)
                {
                    rewards.Add(new VehicleModelReward(modelReward));
                }

                foreach (var currencyReward in _currencyRewards)
                {
                    rewards.Add(new CurrencyReward(currencyReward));
                }

                // Zero or negative engineer counts add nothing, so a DLC with no engineers yields
                // only model and currency rewards; if all three sources are empty, the result is
                // an empty ListReward.
                if (engineersReward > 0)
                {
                    rewards.Add(new EngineerReward(engineersReward));
                }

                return new ListReward(rewards);
            }
        }
    }
}
