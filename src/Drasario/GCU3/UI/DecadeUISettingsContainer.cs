/*
 * Maps car years to decade icon references. Each DecadeUISettings pairs an inclusive year range,
 * serialized as a min and max, with an addressable icon reference. The container scans its list in
 * order and returns the icon of the first entry that matches either a single year or a requested
 * range, or null when none match.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Range = Drasario.Common.Range;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Marked serializable so Unity stores each list entry inline in the container asset.
    /// </summary>
    [Serializable]
    public class DecadeUISettings
    {
        /// <summary>
        /// Inside DecadeUISettings the name Range refers to this nested class, so the property
        /// below spells out Common.Range.
        /// </summary>
        [Serializable]
        internal class Range
        {
            #region Serialized properties

            [SerializeField] private int _min;
            [SerializeField] private int _max;

            #endregion

            #region Public properties
            
            public int Min => _min;
            public int Max => _max;
            
            #endregion
        }

        #region Serialized properties
        
        [SerializeField] 
        private Range _yearRange;

        [SerializeField] 
        private AssetReference _decadeIconRef;

        #endregion

        #region Public properties

        /// <summary>
        /// Builds a new Common.Range on every access, so each comparison in the container reads a
        /// fresh copy of the serialized bounds.
        /// </summary>
        public Common.Range YearRange => new Common.Range(_yearRange.Min, _yearRange.Max);
        
        public AssetReference DecadeIconRef => _decadeIconRef;

        #endregion
    }

    public sealed class DecadeUISettingsContainer : ScriptableObject
    {
        [SerializeField] 
        private List<DecadeUISettings> _decadeUISettings;

        /// <summary>
        /// Bounds are inclusive: with a setting for 1970 to 1979, year 1979 matches and 1980 does
        /// not. If ranges overlap, the first match in list order wins.
        /// </summary>
        public AssetReference GetDecadeSpriteForYear(int year)
        {
            foreach (DecadeUISettings decadeUISetting in _decadeUISettings)
            {
                if (decadeUISetting.YearRange.Min <= year)
                {
                    if (decadeUISetting.YearRange.Max >= year)
                    {
                        return decadeUISetting.DecadeIconRef;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches a setting whose range lies entirely inside the request: asking for 1960 to 1989
        /// returns the first of the 1960s, 1970s or 1980s entries in list order, while asking for
        /// 1972 to 1975 fits no decade and returns null.
        /// </summary>
        public AssetReference GetDecadeSpriteForRange(int yearMin, int yearMax)
        {
            foreach (DecadeUISettings decadeUISetting in _decadeUISettings)
            {
                if (decadeUISetting.YearRange.Min >= yearMin)
                {
                    if (decadeUISetting.YearRange.Max <= yearMax)
                    {
                        return decadeUISetting.DecadeIconRef;
                    }
                }
            }

            return null;
        }
    }
}
