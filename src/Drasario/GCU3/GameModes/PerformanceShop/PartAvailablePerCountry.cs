/*
 * Designer-authored table of which part type levels each country offers. Its one query tells
 * whether a level is offered and where that level sits in the country's list of levels for the
 * part type.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    [UseVisualElements]
    public sealed class PartAvailablePerCountry : ScriptableObject
    {
        [System.Serializable]
        public struct AvailablePartTypeLevels
        {
            [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
            [SerializeField]
            public UniqueId PartTypeId;

            [SerializeField]
            public List<int> AvailableLevels;
        }

        [System.Serializable]
        public struct CountryParts
        {
            [UniqueIdLinker(typeof(CountryDescription))]
            [SerializeField]
            public UniqueId CountryId;

            [SerializeField]
            public List<AvailablePartTypeLevels> AvailablePartTypes;
        }

        [SerializeField]
        private List<CountryParts> _countryParts;

        /// <summary>
        /// Country entries with a matching id are searched in list order. The first part type entry
        /// with a matching id decides the result, even if a later entry for the same country also
        /// lists that part type. A country entry without the part type lets the search go on to
        /// later entries. Example: levels [1, 3, 5] with level 3 give true, levelIndex 1 and
        /// levelCount 3; level 2 gives false, -1 and 0.
        /// </summary>
        public bool IsPartTypeLevelAvailableInThisCountry(UniqueId countryId, UniqueId partTypeId, int level, out int levelIndex, out int levelCount)
        {
            foreach (CountryParts countryParts in _countryParts)
            {
                if (countryParts.CountryId != countryId)
                {
                    continue;
                }

                for (int i = 0; i < countryParts.AvailablePartTypes.Count; i++)
                {
                    AvailablePartTypeLevels availablePartTypeLevels = countryParts.AvailablePartTypes[i];

                    if (availablePartTypeLevels.PartTypeId == partTypeId)
                    {
                        for (int j = 0, count = availablePartTypeLevels.AvailableLevels.Count; j < count; j++)
                        {
                            // Levels match by value, so when a level is repeated the first index
                            // is reported.
                            if (availablePartTypeLevels.AvailableLevels[j] == level)
                            {
                                levelIndex = j;
                                levelCount = availablePartTypeLevels.AvailableLevels.Count;

                                return true;
                            }
                        }

                        levelIndex = -1;
                        levelCount = 0;
                        return false;
                    }
                }
            }

            levelIndex = -1;
            levelCount = 0;
            return false;
        }
    }
}
