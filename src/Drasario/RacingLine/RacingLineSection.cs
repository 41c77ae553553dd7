/*
 * Groups racing line items into a fixed number of parallel ways, one list per way, filled through
 * AddItem. The way count and roundabout flag are fixed at construction. The indexer and enumerator
 * hand out new arrays, so callers cannot alter the stored lists.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace Drasario.RacingLine
{
    [Serializable]
    public class RacingLineSection : IEnumerable<RacingLineItem[]>
    {
        #region Fields

        private List<RacingLineItem>[] _ways;
        private bool _isOnRoundabout;

        #endregion Fields

        #region Constructors

        internal RacingLineSection(int wayCount, bool isOnRoundabout)
        {
            _ways = new List<RacingLineItem>[wayCount];
            for (int iWay = 0; iWay < wayCount; iWay++)
                _ways[iWay] = new List<RacingLineItem>();
            _isOnRoundabout = isOnRoundabout;
        }

        #endregion Constructors

        #region Properties

        public int WayCount { get { return _ways.Length; } }

        public bool IsOnRoundabout { get { return _isOnRoundabout; } }

        [HideInInspector]
        internal RacingLineItem[] this[int index] { get { return _ways[index].ToArray(); } }

        #endregion Properties

        #region Methods

        public IEnumerator<RacingLineItem[]> GetEnumerator()
        {
            foreach (List<RacingLineItem> way in _ways)
                yield return way.ToArray();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void AddItem(int wayIndex, RacingLineItem item)
        {
            // wayIndex must lie between 0 and WayCount - 1, otherwise the array access throws
            // IndexOutOfRangeException.
            _ways[wayIndex].Add(item);
        }

        internal int GetItemCount(int wayIndex)
        {
            return _ways[wayIndex].Count;
        }

        #endregion Methods
    }
}
