/*
 * Serialized tuning for the working state: the cycle length range in seconds (x min, y max,
 * default 8–60, MinMax 0–600), the chance of a break at each cycle end (0–1, default 0.2, compared
 * with Random.Range(0, 1f)), the usage flags a POI must match to be chosen as a work POI, and the
 * database of animator controllers looked up per POI.
 */
using System;
using UnityEngine;
using Drasario.Core;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3.Game.Engineers.States
{
    [Serializable]
    public class GCU3EngineerWorkingStateParameters
    {
        public float CycleMinDuration => _cycleDuration.x;
        public float CycleMaxDuration => _cycleDuration.y;

        public float CycleBreakChance => _cycleBreakChance;

        public EngineerPOIUsageFlags POIUsageFlags => _poiUsageFlags;
        public EngineerSpotsDatabase EngineerSpotsDatabase => _engineerSpotsDatabase;

        [SerializeField, Tooltip("Each time this duration ends, the work location will be reevaluated or a break can happen"), MinMax(0, 600)]
        private Vector2 _cycleDuration = new Vector2(8, 60);

        [SerializeField, Tooltip("Each time cycling happens, this is the chance to go on a break instead of keeping working"), Range(0,1)]
        private float _cycleBreakChance = .2f;

        [SerializeField, Tooltip("Which POI are eligible when working")]
        private EngineerPOIUsageFlags _poiUsageFlags;
        [SerializeField, Tooltip("Database containing animator controllers depending on POI")]
        private EngineerSpotsDatabase _engineerSpotsDatabase;
    }
}
