using System;
using System.Collections.Generic;

namespace Drasario.Game.Leaderboard
{
    /// <summary>
    /// One row of a leaderboard: an id and named comparable fields (name, time, rank...).
    /// </summary>
    public class Item
    {
        private int _id;
        private Dictionary<string, IComparable> _fields;

        public int Id => _id;
        public ICollection<string> KeyCollection => _fields.Keys;

        public Item(int id, Dictionary<string, IComparable> fields)
        {
            _id = id;
            _fields = fields ?? new Dictionary<string, IComparable>();
        }

        public int GetFieldCount() => _fields.Count;

        public bool ContainsField(string key) => _fields.ContainsKey(key);

        /// <summary>
        /// Null when the item has no such field.
        /// </summary>
        public IComparable GetField(string key)
        {
            return _fields.TryGetValue(key, out IComparable value) ? value : null;
        }

        /// <summary>
        /// Adds the field or replaces its value.
        /// </summary>
        public void SetField((string key, IComparable value) field)
        {
            _fields[field.key] = field.value;
        }
    }
}
