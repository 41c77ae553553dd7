/*
 * Passive modifier that adds an end-of-race reward bonus when the hero's drive rating reaches a
 * threshold share of its maximum. The caller passes a (flag, currency id) tuple, and the flag and
 * currency are checked first. After that, the hero racer and its drive rating module are fetched,
 * and the ratio of points to maximum is compared with the clamped threshold percentage.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using Drasario.GCU3.Game.DriveRating;
using Drasario.GCU3.Race;
using Drasario.Racing.Racer;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierDriveRatingCompletionRewards : IValueModifierPassive
    {
        private const string END_RACE_REWARDS_PASSIVE_FLAG = "END_RACE_REWARDS_PASSIVE_FLAG";

        [DtdSerializeField]
        [Tooltip("DriveRating score treshold to make. (e.g., 90 = you have to finish with 90% or more)")]
        private int _driveRatingTresholdPercentage = 90;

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
            if (heroRacer == null)
                return 0;

            if (!heroRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingModule))
                return 0;

            // The upper bound (y) of the points range serves as the maximum possible rating.
            float maxDriveRating = driveRatingModule.DriveRatingPointsRange.y;
            float driveRating = driveRatingModule.DriveRatingPoints;

            // A maximum of zero or less returns 0 before the division, which avoids dividing by
            // zero.
            if (maxDriveRating <= 0.0f)
                return 0;

            // The configured threshold is clamped to 0..100. For example, with the default 90, a
            // rating of 45 out of 50 gives 90% and qualifies, while 44 gives 88% and returns 0.
            int percentage = Mathf.Clamp(_driveRatingTresholdPercentage, 0, 100);
            if (((driveRating / maxDriveRating) * 100.0f) < percentage)
                return 0;

            return MakeFinalComputation(currentValue);
        }
    }
}
