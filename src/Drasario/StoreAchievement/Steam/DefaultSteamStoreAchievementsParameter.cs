/*
 * Maps internal GUIDs to Steam achievement and statistic identifiers through two serialized arrays
 * that are filled in Unity's inspector. Each lookup walks its own array in order and returns the
 * first pair whose GUID matches, so any later duplicate is ignored. A miss returns false with an
 * empty string.
 */
namespace Drasario.StoreAchievement.Steam
{
    using Drasario.Common;
    using System;
    using UnityEngine;

    public sealed class DefaultSteamStoreAchievementsParameter :
        IDefaultStoreAchievementsParameter,
        ISteamStoreAchievementsParameter
    {
        // MEMBERS: -------------------------------------------------------------------------------

        [SerializeField] private SteamAchievementIdPair[]
            _steamAchievementIdsMap = default;

        [SerializeField] private SteamStatisticIdPair[]
            _steamStatisticsIdsMap = default;

        // METHODS: -------------------------------------------------------------------------------

        public bool TryGetAchievementID(DrasarioGUID achievementId, out string storeAchievementId)
        {
            // This is a linear scan using DrasarioGUID's equality operator, and the first matching
            // pair wins.
            foreach(SteamAchievementIdPair pair in this._steamAchievementIdsMap)
            {
                if (pair.AchievementId == achievementId)
                {
                    storeAchievementId = pair.SteamId;
                    return true;
                }
            }

            // The out parameter must be assigned on every path, so a miss reports an empty
            // identifier alongside false.
            storeAchievementId = String.Empty;
            return false;
        }

        public bool TryGetStatisticID(DrasarioGUID achievementId, out string storeStatisticId)
        {
            // This is the same first-match scan, but over the separate statistics map, so one GUID
            // can resolve to both an achievement and a statistic.
            foreach(SteamStatisticIdPair pair in this._steamStatisticsIdsMap)
            {
                if (pair.AchievementId == achievementId)
                {
                    storeStatisticId = pair.SteamId;
                    return true;
                }
            }

            storeStatisticId = String.Empty;
            return false;
        }

        // TYPES: ---------------------------------------------------------------------------------

        [Serializable]
        private struct SteamAchievementIdPair
        {
            [StoreAchievementId]
            public DrasarioGUID AchievementId;
            public string SteamId;
        }

        [Serializable]
        private struct SteamStatisticIdPair
        {
            [StoreStatisticId]
            public DrasarioGUID AchievementId;
            public string SteamId;
        }
    }
}
