/*
 * Immutable value holding one PlayStation leaderboard's lookup reference, name and numeric id, in
 * a form Unity can serialize.
 */
using UnityEngine;

namespace Drasario.Store.Leaderboard.PlayStation.Settings
{
    [System.Serializable]
    public struct LeaderboardPSNInfo
    {
        /// <summary>
        /// Fields are private with SerializeField so Unity can set them while code only reads them
        /// through the getters.
        /// </summary>
        [SerializeField] private string _leaderboardReference;
        [SerializeField] private string _leaderboardName;
        [SerializeField] private int _leaderboardId;

        public string LeaderboardReference => _leaderboardReference;
        public string LeaderboardName => _leaderboardName;
        public int LeaderboardId => _leaderboardId;

        public LeaderboardPSNInfo(string leaderboardReference, string leaderboardName, int leaderboardId)
        {
            _leaderboardReference = leaderboardReference;
            _leaderboardName = leaderboardName;
            _leaderboardId = leaderboardId;
        }
    }
}
