/*
 * Unity-serializable Steam leaderboard settings that hold the store references in a serialized
 * array and hand it out through the interface.
 */
using System;
using Drasario.Store.Leaderboard.Steam;
using UnityEngine;

namespace Drasario.Store.Leaderboard.Steam
{
    [Serializable]
    public class SteamSerializedLeaderboardSettings : ISteamLeaderboardSettings
    {
        /// <summary>
        /// Starts empty so the parameterless constructor never leaves it null.
        /// </summary>
        [SerializeField]
        private SteamLeaderboardStoreReferenceSerialized[] _storeReferences = new SteamLeaderboardStoreReferenceSerialized[0];
        /// <summary>
        /// Returns the stored array itself; through array covariance, writing another
        /// implementation into it throws ArrayTypeMismatchException.
        /// </summary>
        public ISteamLeaderboardStoreReference[] StoreReferences
        {
            get
            {
                return _storeReferences;
            }
        }
        
        public SteamSerializedLeaderboardSettings()
        {
            
        }

        public SteamSerializedLeaderboardSettings(SteamLeaderboardStoreReferenceSerialized[] storeReferences)
        {
            // Keeps the caller's array by reference; passing null makes the property return null.
            _storeReferences = storeReferences;
        }
    }
}
