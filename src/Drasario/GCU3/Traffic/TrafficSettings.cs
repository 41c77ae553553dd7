/*
 * Holds one set of traffic parameters as an asset tied to a country id. It covers the distance
 * window for traffic car swapping, the lanes, the default pattern length, per-car-type spawn
 * settings, a hard car limit and multiplayer limits. Every field is exposed through a read-only
 * property. TrafficSettingsContainer finds an asset by matching its UniqueId.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    [UseVisualElements]
    public sealed class TrafficSettings : ScriptableObject, IUnique
    {
        [SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [SerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _countryUniqueId = UniqueId.Invalid;

        [Header("Distance Parameters")]
        [SerializeField]
        private float _minDistance;

        [SerializeField]
        private float _maxDistance;

        [Header("Lanes")]
        [SerializeField]
        private List<TrafficCarLane> _lanes = new List<TrafficCarLane>();

        [Header("Traffic")]
        [SerializeField]
        private float _defaultPatternLength = 5f;

        [SerializeField]
        [FoldoutModule]
        private List<TrafficCarTypeSpawnSetting> _trafficCarSpawnSettings = new List<TrafficCarTypeSpawnSetting>();

        [Header("Hard Limit")]
        [SerializeField]
        private int _maxCarCount = 40;

        [Header("Multiplayer Limit")]
        [SerializeField]
        private int _secondsTimerBeforeEnd = Constants.Int.Five;

        [SerializeField]
        private int _maxDistanceBetweenRacers = 300;

        public UniqueId UniqueId => _uniqueId;

        public UniqueId CountryUniqueId => _countryUniqueId;

        /// <summary>
        /// Minimum distance from the start of the track before traffic car swapping is possible.
        /// </summary>
        public float MinDistance => _minDistance;

        /// <summary>
        /// Maximum distance from the start of the track before traffic car swapping is disabled.
        /// </summary>
        public float MaxDistance => _maxDistance;

        /// <summary>
        /// Returns the serialized list itself, not a copy, so changes made by callers alter the
        /// list held by this asset.
        /// </summary>
        public List<TrafficCarLane> Lanes => _lanes;

        /// <summary>
        /// Returned directly like Lanes, so callers share and can change the asset's list.
        /// </summary>
        public List<TrafficCarTypeSpawnSetting> TrafficCarSpawnSettings => _trafficCarSpawnSettings;

        public float DefaultPatternLength => _defaultPatternLength;

        public int MaxCarCount => _maxCarCount;

        /// <summary>
        /// The int field is converted to float, so a value of 5 is returned as 5f.
        /// </summary>
        public float SecondsTimerBeforeEnd => _secondsTimerBeforeEnd;

        /// <summary>
        /// Same int-to-float conversion: the default 300 is returned as 300f.
        /// </summary>
        public float MaxDistanceBetweenRacers => _maxDistanceBetweenRacers;
    }
}
