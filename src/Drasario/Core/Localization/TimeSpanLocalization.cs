/*
 * Serialized asset that holds short and long localized names for time span units, each in an array
 * indexed by the unit enum. GetLocalizedUnit picks the array for the requested length and returns
 * the entry's text when the index is in range and the text is non-empty. Otherwise it returns the
 * built-in abbreviation from DefaultUnits.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Localization
{
    [Serializable]
    [Drasario.Common.UseVisualElements]
    public class TimeSpanLocalization : ScriptableObject
    {
        /// <summary>
        /// Fallback abbreviations for the four listed units; a unit missing from this table makes
        /// the fallback indexer throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<HandledTimeSpanUnits, string> DefaultUnits = new Dictionary<HandledTimeSpanUnits, string>()
        {
            { HandledTimeSpanUnits.Days, "d"},
            { HandledTimeSpanUnits.Hours, "h"},
            { HandledTimeSpanUnits.Minutes, "min"},
            { HandledTimeSpanUnits.Seconds, "s"}
        };

        [EnumArray(typeof(HandledTimeSpanUnits))]
        [SerializeField]
        private LocalizedString[] _unitsShort = new LocalizedString[System.Enum.GetValues(typeof(HandledTimeSpanUnits)).Length];
        [EnumArray(typeof(HandledTimeSpanUnits))]
        [SerializeField]
        private LocalizedString[] _unitsLong = new LocalizedString[System.Enum.GetValues(typeof(HandledTimeSpanUnits)).Length];

        public LocalizedString[] UnitsShort => _unitsShort;
        public LocalizedString[] UnitsLong => _unitsLong;

        public string GetLocalizedUnit(HandledTimeSpanUnits unit, UnitTextLength unitLength = UnitTextLength.Short)
        {
            // The cast relies on the enum values running 0, 1, 2 and so on, matching array
            // positions.
            int unitIndex = (int)unit;

            LocalizedString[] usedLocalizedString = null;

            switch (unitLength)
            {
                case UnitTextLength.Short:
                    usedLocalizedString = _unitsShort;
                    break;
                case UnitTextLength.Long:
                    usedLocalizedString = _unitsLong;
                    break;
            }

            if (unitIndex < usedLocalizedString.Length)
            {
                // An empty text falls through to the default. For example, Hours with Short and an
                // empty entry returns "h".
                if (usedLocalizedString[unitIndex].Text != "")
                    return usedLocalizedString[unitIndex].Text;
            }
            return DefaultUnits[unit];
        }
    }
}
