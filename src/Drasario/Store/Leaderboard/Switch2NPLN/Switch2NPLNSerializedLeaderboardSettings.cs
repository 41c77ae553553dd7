/*
 * Holds an array of store references that Unity can serialize, and hands it out through the
 * settings interface.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    [Serializable]
    public class Switch2NPLNSerializedLeaderboardSettings : ISwitch2NPLNLeaderboardSettings
    {
        [SerializeField]
        private Switch2NPLNLeaderboardStoreReferenceSerialized[] _storeReferences = new Switch2NPLNLeaderboardStoreReferenceSerialized[0];

        /// <summary>
        /// Array covariance lets the concrete array be returned as the interface array without a
        /// copy.
        /// </summary>
        public ISwitch2NPLNLeaderboardStoreReference[] StoreReferences => _storeReferences;

        public Switch2NPLNSerializedLeaderboardSettings()
        {
            
        }
        
        /// <summary>
        /// Stores the given array as is, so a null argument leaves StoreReferences null.
        /// </summary>
        public Switch2NPLNSerializedLeaderboardSettings(Switch2NPLNLeaderboardStoreReferenceSerialized[] storeReferences)
        {
            _storeReferences = storeReferences;
        }
    }
}
