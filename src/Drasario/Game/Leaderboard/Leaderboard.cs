using System.Collections;
using System.Collections.Generic;
using Drasario.Common;

namespace Drasario.Game.Leaderboard
{
    /// <summary>
    /// An ordered list of items; the order is the ranking once sorted.
    /// </summary>
    public class Leaderboard : IDeletable, IEnumerable<Item>
    {
        private string _id;
        private List<Item> _items;

        public string Id => _id;

        public Leaderboard() : this(string.Empty, new List<Item>()) { }

        public Leaderboard(string id, List<Item> items)
        {
            _id = id;
            _items = items ?? new List<Item>();
        }

        public void Delete()
        {
            _items?.Clear();
            _items = null;
        }

        public int GetItemCount() => _items.Count;

        public Item GetItemAt(int index) => _items[index];

        public void AddItem(Item item) => _items.Add(item);

        /// <summary>
        /// Position of the item with this id, or -1.
        /// </summary>
        public int GetItemIndex(int itemId)
        {
            return _items.FindIndex(item => item.Id == itemId);
        }

        /// <summary>
        /// The item with this id, or null.
        /// </summary>
        public Item GetItem(int itemId)
        {
            int index = GetItemIndex(itemId);
            return index < 0 ? null : _items[index];
        }

        public void Sort(IComparer<Item> comparer) => _items.Sort(comparer);

        public IEnumerator<Item> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
