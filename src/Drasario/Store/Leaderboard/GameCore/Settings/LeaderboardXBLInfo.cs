/*
 * Links a leaderboard reference, the key that TryGetLeaderboardXBLInfo matches, to a leaderboard
 * name and the EventInfo describing its event. All three are Unity-serialized fields read through
 * getters.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    [Serializable]
    public struct LeaderboardXBLInfo
    {
        [SerializeField] private string _leaderboardReference;
        [SerializeField] private string _leaderboardName;
        [SerializeField] private EventInfo _eventInfo;

        public string LeaderboardReference => _leaderboardReference;
        public string LeaderboardName => _leaderboardName;
        public EventInfo EventInfo => _eventInfo;

        public LeaderboardXBLInfo(string leaderboardReference, string leaderboardName, EventInfo eventInfo)
        {
            _leaderboardReference = leaderboardReference;
            _leaderboardName = leaderboardName;
            _eventInfo = eventInfo;
        }
    }
}
