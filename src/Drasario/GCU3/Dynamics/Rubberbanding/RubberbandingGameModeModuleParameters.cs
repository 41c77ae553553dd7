/*
 * Serializable settings for the rubberbanding module: a list of pedal-cap curves indexed by the
 * rank index the module passes in, a smoothing coefficient for the gap to the player, and a delay
 * before activation. GetMaxEnginePedalPositionByIndex picks the curve for an index and evaluates
 * it at the smoothed distance ahead. It falls back to 1.0 when no curve exists for that index.
 * RankedMaxPedalVsDistanceAhead pairs a label with its curve and summarizes the curve's lowest and
 * highest key times in ToString.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Dynamics.Rubberbanding
{
    [UseVisualElements]
    public sealed class RubberbandingGameModeModuleParameters : IGameModeModuleParameters
    {
        [SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutsOnItems)]
        [Tooltip("Each index represents a max level pedal by rank and distance ahead of the player.")]
        List<RankedMaxPedalVsDistanceAhead> _rankedRubberBandingValues = new List<RankedMaxPedalVsDistanceAhead>();

        /// <summary>
        /// Used as the fraction of the gap error applied per fixed step; the allowed range is given
        /// in the tooltip.
        /// </summary>
        [SerializeField, Tooltip("Proportional coefficient for correcting the distance gap with the player over two consecutive frames. The higher the value, the faster the correction. ]0, 1] (0 excluded!)")]
        float _distanceProportionalCorrectionCoefficent = 0.1f;

        [SerializeField, Min(0f), Tooltip("Delay after the countdown with which the rubberbanding will be enabled. (to avoid running it at the very begining of the race.")]
        float _activatedDelay = 2.0f;

        public float DistanceProportionalCorrectionCoefficent => _distanceProportionalCorrectionCoefficent;

        public float ActivatedDelay => _activatedDelay;

        public float GetMaxEnginePedalPositionByIndex(int index, float distanceAhead)
        {
            // Example: with three curves configured, index 3 or -1 returns 1.0 instead of reading
            // past the list.
            if (index < 0 || index >= _rankedRubberBandingValues.Count)
                return 1.0f;

            // The curve's horizontal axis is the smoothed distance ahead of the player and its
            // value is the pedal cap.
            return _rankedRubberBandingValues[index].MaxPedalVsDistanceAhead.Evaluate(distanceAhead);
        }
    }

    [global::System.Serializable]
    public struct RankedMaxPedalVsDistanceAhead
    {
        public string Name;
        public AnimationCurve MaxPedalVsDistanceAhead;

        public override string ToString()
        {
            float minTime = GetMinTime(MaxPedalVsDistanceAhead);
            float valueMinTime = MaxPedalVsDistanceAhead.Evaluate(minTime);

            float maxTime = GetMaxTime(MaxPedalVsDistanceAhead);
            float valueMaxTime = MaxPedalVsDistanceAhead.Evaluate(maxTime);

            return $"{Name} - Min: {minTime}m->{valueMinTime} pedal - Max: {maxTime}m->{valueMaxTime} pedal";
        }

        /// <summary>
        /// On a curve with no keys this returns float.MaxValue, and GetMaxTime returns
        /// float.MinValue.
        /// </summary>
        float GetMinTime(in AnimationCurve curve)
        {
            float minTime = float.MaxValue;

            foreach(var key in curve.keys)
            {
                minTime = Mathf.Min(minTime, key.time);
            }

            return minTime;
        }

        float GetMaxTime(in AnimationCurve curve)
        {
            float maxTime = float.MinValue;

            foreach (var key in curve.keys)
            {
                maxTime = Mathf.Max(maxTime, key.time);
            }

            return maxTime;
        }
    }
}
