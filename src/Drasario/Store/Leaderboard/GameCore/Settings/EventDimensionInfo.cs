/*
 * Holds one key/value pair in Unity-serialized private fields behind read-only getters.
 * EventInfo.ComputeDimensionJson writes each pair as one JSON member and inserts the value
 * verbatim.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    [Serializable]
    public struct EventDimensionInfo
    {
        [SerializeField] private string _dimensionKey;
        [SerializeField] private string _dimensionValue;

        public string DimensionKey => _dimensionKey;
        public string DimensionValue => _dimensionValue;

        public EventDimensionInfo(string dimensionKey, string dimensionValue)
        {
            _dimensionKey = dimensionKey;
            _dimensionValue = dimensionValue;
        }
    }
}
