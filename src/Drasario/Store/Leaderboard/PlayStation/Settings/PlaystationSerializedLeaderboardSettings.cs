/*
 * Resolves a leaderboard reference to its PlayStation entry by scanning a Unity-serialized array
 * in order, Try-pattern style.
 */
using UnityEngine;

namespace Drasario.Store.Leaderboard.PlayStation.Settings
{
    [System.Serializable]
    public sealed class PlaystationSerializedLeaderboardSettings : IPlayStationLeaderboardSettings
    {
        [SerializeField] private LeaderboardPSNInfo[] _leaderboardsInfo;
        
        public LeaderboardPSNInfo[] LeaderboardsInfo => _leaderboardsInfo;

        public bool TryGetLeaderboardPSNInfo(string leaderboardReference, out LeaderboardPSNInfo leaderboardInfo)
        {
            // Scans in array order, so if references repeat, the first entry wins.
            foreach (LeaderboardPSNInfo psnInfo in _leaderboardsInfo)
            {
                // Ordinal, case-sensitive match: "Daily" won't match "daily".
                if (psnInfo.LeaderboardReference != leaderboardReference) continue;

                leaderboardInfo = psnInfo;
                return true;
            }

            // On a miss, callers get null strings and id 0.
            leaderboardInfo = default;
            return false;
        }

        public PlaystationSerializedLeaderboardSettings()
        {
        }

        public PlaystationSerializedLeaderboardSettings(LeaderboardPSNInfo[] leaderboardsInfo)
        {
            _leaderboardsInfo = leaderboardsInfo;
        }
    }
}
