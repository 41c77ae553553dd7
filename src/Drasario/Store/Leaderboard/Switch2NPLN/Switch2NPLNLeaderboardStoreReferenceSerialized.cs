/*
 * Holds a string reference and a concrete category that Unity can serialize. Both are exposed
 * read-only through the store reference interface.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    [Serializable]
    public class Switch2NPLNLeaderboardStoreReferenceSerialized : ISwitch2NPLNLeaderboardStoreReference
    {
        [SerializeField]
        private string _reference;
        [SerializeField]
        private Switch2NPLNSerializedLeaderboardCategory _category;

        public string Reference => _reference;
        /// <summary>
        /// Returns the concrete category as the interface type, so callers see only TypeName and Id
        /// unless they cast.
        /// </summary>
        public ISwitch2NPLNLeaderboardCategory Category => _category;

        public Switch2NPLNLeaderboardStoreReferenceSerialized(string reference, Switch2NPLNSerializedLeaderboardCategory category)
        {
            _reference = reference;
            _category = category;
        }
    }
}
