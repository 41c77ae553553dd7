/*
 * Supplies leaderboard settings from an array of LeaderboardXBLInfo entries, filled by Unity
 * serialization or the array constructor, and finds entries by their reference string.
 */
using UnityEngine;

namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    [System.Serializable]
    public sealed class GameCoreSerializedLeaderboardSettings : IGameCoreLeaderboardSettings
    {
        [SerializeField] private LeaderboardXBLInfo[] _leaderboardsInfo;

        public LeaderboardXBLInfo[] LeaderboardsInfo => _leaderboardsInfo;

        public bool TryGetLeaderboardXBLInfo(string leaderboardReference, out LeaderboardXBLInfo leaderboardInfo)
        {
            // A linear scan compares references with case-sensitive ordinal string equality, so
            // when references repeat, the first entry in the array wins.
            foreach (LeaderboardXBLInfo nextLeaderboardInfo in _leaderboardsInfo)
            {
                if (nextLeaderboardInfo.LeaderboardReference != leaderboardReference) continue;
                leaderboardInfo = nextLeaderboardInfo;
                return true;
            }
            // With no match, the method returns false and a default struct whose strings are null.
            leaderboardInfo = default;
            return false;
        }

        public GameCoreSerializedLeaderboardSettings()
        {
        }

        public GameCoreSerializedLeaderboardSettings(LeaderboardXBLInfo[] leaderboardsInfo)
        {
            _leaderboardsInfo = leaderboardsInfo;
        }
    }
}
