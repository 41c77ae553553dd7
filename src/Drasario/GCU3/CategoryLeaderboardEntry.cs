/*
 * Pairs one vehicle category id with the leaderboard name fragment for that category.
 * GCU3LeaderboardsDatabase scans a list of these by id and appends the first matching entry's name
 * after the race fragment.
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
    public class CategoryLeaderboardEntry
    {
        [SerializeField]
        [UniqueIdLinker(typeof(VehicleCategory))]
        private UniqueId _vehicleCategoryId = UniqueId.Invalid;

        [SerializeField]
        private string _leaderboardName = string.Empty;

        public UniqueId VehicleCategoryId => _vehicleCategoryId;
        public string LeaderboardName => _leaderboardName;

        public CategoryLeaderboardEntry(UniqueId vehicleCategoryId, string leaderboardName)
        {
            _leaderboardName = leaderboardName;
            _vehicleCategoryId = vehicleCategoryId;
        }
    }
}
