/*
 * Holds a category's type name and integer id in a form Unity can serialize, plus an eight-digit
 * hexadecimal form of the id.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.Switch2NPLN
{
    [Serializable]
    public class Switch2NPLNSerializedLeaderboardCategory : ISwitch2NPLNLeaderboardCategory
    {
        [SerializeField]
        private string _typeName;
        [SerializeField]
        private int _id;
        [SerializeField]
        private string _hexadecimalId;

        public string TypeName => _typeName;
        public int Id => _id;
        public string HexadecimalId => _hexadecimalId;

        public Switch2NPLNSerializedLeaderboardCategory(string typeName, int id)
        {
            _typeName = typeName;
            _id = id;
            // The uint cast formats negative ids as their two's-complement bits. For example, -1
            // becomes ffffffff and 255 becomes 000000ff. This field is set only in this
            // constructor.
            _hexadecimalId = ((uint)id).ToString("x8");
        }
    }
}
