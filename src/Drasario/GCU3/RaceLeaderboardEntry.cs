/*
 * Pairs one race description id with the leaderboard name fragment for that race.
 * GCU3LeaderboardsDatabase scans a list of these by id and places the first matching entry's name
 * before the category fragment.
 */
using System;

using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;

using UnityEngine;

namespace Drasario.GCU3
{
    [Serializable]
    [UseVisualElements]
    public class RaceLeaderboardEntry
    {
        [SerializeField] 
        [UniqueIdLinker(typeof(RaceDescription))]
        private UniqueId _raceDescriptionId = UniqueId.Invalid;
        
        [SerializeField]
        private string _leaderboardName = string.Empty;

        public UniqueId RaceDescriptionId => _raceDescriptionId;
        public string LeaderboardName => _leaderboardName;

        public RaceLeaderboardEntry(UniqueId raceDescriptionId, string leaderboardName)
        {
            _leaderboardName = leaderboardName;
            _raceDescriptionId = raceDescriptionId;
        }
    }
}
