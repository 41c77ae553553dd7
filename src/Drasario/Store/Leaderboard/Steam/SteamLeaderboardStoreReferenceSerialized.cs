/*
 * Holds one Steam store reference in two Unity-serialized private strings, exposed read-only
 * through the interface and set by the constructor or Unity deserialization.
 */
using System;
using Drasario.Store.Leaderboard.Steam;
using UnityEngine;

namespace Drasario.Store.Leaderboard.Steam
{
    [Serializable]
    public class SteamLeaderboardStoreReferenceSerialized : ISteamLeaderboardStoreReference
    {
        /// <summary>
        /// Private but serialized by Unity, so stored data can set it while code only reads it.
        /// </summary>
        [SerializeField]
        private string _reference;
        [SerializeField]
        private string _name;

        public string Reference
        {
            get
            {
                return _reference;
            }
        }
        
        public string Name
        {
            get
            {
                return _name;
            }
        }
        
        /// <summary>
        /// Stores both arguments unchanged; null or empty strings are accepted.
        /// </summary>
        public SteamLeaderboardStoreReferenceSerialized(string reference, string name)
        {
            _reference = reference;
            _name = name;
        }
    }
}
