using System;
using System.Collections.Generic;

namespace Drasario.Game.Leaderboard
{
    /// <summary>
    /// Orders items by the given fields, in the given order: the first field that differs decides,
    /// smaller values first. An item lacking a field comes after one that has it.
    /// </summary>
    public class ItemComparer : IComparer<Item>
    {
        private string[] _filterFieldIdArray = Array.Empty<string>();

        public void SetFilterFieldIdArray(params string[] filterFieldIdArray)
        {
            _filterFieldIdArray = filterFieldIdArray ?? Array.Empty<string>();
        }

        public int Compare(Item x, Item y)
        {
            foreach (string fieldId in _filterFieldIdArray)
            {
                IComparable xValue = x.GetField(fieldId);
                IComparable yValue = y.GetField(fieldId);
                if (xValue == null || yValue == null)
                {
                    if (xValue != yValue)
                    {
                        return xValue == null ? 1 : -1;
                    }
                    continue;
                }

                int result = xValue.CompareTo(yValue);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }
    }
}
