using System;
using System.Collections.Generic;

namespace Drasario.Game.Leaderboard
{
    /// <summary>
    /// JSON transfer form of a <see cref="Leaderboard"/>, written and read by <see cref="JsonDTOSerializer"/>.
    /// </summary>
    [Serializable]
    public class JsonDTOLeaderboard
    {
        public string id;
        public List<JsonDTOItem> items;
    }

    [Serializable]
    public class JsonDTOItem
    {
        public int id;
        public Dictionary<string, JsonDTOItemValue> fields;
    }

    [Serializable]
    public class JsonDTOItemValue
    {
        public IComparable obj;
    }
}
