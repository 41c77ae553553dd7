/*
 * Passive modifier for end-of-race rewards that scales a bonus by the hero vehicle's visual score.
 * After the tuple flag and currency checks, the hero racer's vehicle actor is fetched and its
 * visual score is read. One computed bonus is paid for each full _visualScoreBonusStep points of
 * that score.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Race;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVisualScoreEndRaceRewards : IValueModifierPassive
    {
        private const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        [DtdSerializeField]
        [Tooltip("Step of visual score, for ex : [100] = for each 100vs you got a bonus.")]
        private int _visualScoreBonusStep = 100;

        [DtdSerializeField]
        [Tooltip("Currencies type affected by the modifier.")]
        [UniqueIdLinker(typeof(CurrencyType))]
        private List<UniqueId> _currenciesTypeAffected = new List<UniqueId>();

        public override int GetFlatModification(int currentValue, object optionalObject = null)
        {
            Tuple<string, UniqueId> modifierData = optionalObject as Tuple<string, UniqueId>;
            if (modifierData == null)
                return 0;

            if (modifierData.Item1 != END_RACE_REWARDS_PASSIVE_FLAG)
                return 0;

            if (!_currenciesTypeAffected.Contains(modifierData.Item2))
                return 0;

            IRacer heroRacer = GCU3RaceModeHelpers.TryRetrieveHero();
            if (heroRacer == null ||
                heroRacer.VehicleActor == null ||
                heroRacer.VehicleActor.VehicleModel == null ||
                heroRacer.VehicleActor.VehicleModel.VehicleDescription == null)
            {
                return 0;
            }

            // The visual score helper needs the concrete VehicleActor type, and other actor types
            // return 0.
            if (!(heroRacer.VehicleActor is VehicleActor vehicleActor))
                return 0;

            if (!VisualScoreHelper.TryGetVehicleVisualScore(vehicleActor, out int visualScore))
                return 0;

            // Integer division drops the remainder, and the step has to be positive. For example,
            // a score of 350 with a step of 100 gives 3, while any score under 100 gives 0 and
            // makes the result 0.
            int multiplier = visualScore / _visualScoreBonusStep;
            
            return MakeFinalComputation(currentValue) * multiplier;
        }
    }
}
