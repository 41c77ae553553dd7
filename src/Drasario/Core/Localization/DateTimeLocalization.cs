/*
 * Stores one localized name per calendar month as an asset and returns a month's text from a
 * 1-based month number. The number can be passed as a Month value or as a plain int. The Month
 * overload casts to int and delegates, so both overloads give the same result.
 */
using System;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Core.Localization
{
    [UseVisualElements]
    public class DateTimeLocalization : ScriptableObject
    {
        [SerializeField]
        private LocalizedString[] _localizedMonths = new LocalizedString[Enum.GetValues(typeof(Month)).Length];
        public LocalizedString[] LocalizedMonths {
            get { return _localizedMonths; }
        }

        public enum Month
        {
            January = 1,
            February = 2,
            March = 3,
            April = 4,
            May = 5,
            June = 6,
            July = 7,
            August = 8,
            September = 9,
            October = 10,
            November = 11,
            December = 12,
        }

        #region Accesors
        public string GetLocalizedMonth(Month month)
        {
            int index = (int)month;
            return GetLocalizedMonth(index);
        }

        public string GetLocalizedMonth(int monthIndex)
        {
            // Converts the 1-based month to a 0-based slot, so 3 (March) becomes slot 2. A slot
            // past the array's end, or one with empty text, gives null.
            monthIndex--;

            if (monthIndex < _localizedMonths.Length && _localizedMonths[monthIndex].Text != "")
            {
                return _localizedMonths[monthIndex].Text;
            }
            return null;
        }
        #endregion
    }
}
