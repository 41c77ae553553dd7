/*
 * Controls which building blueprints may be built by matching blueprint ids against a set and a
 * mode that either allows only the listed ids or blocks them. Constructors take one id or an array
 * of UniqueId or int values. A null array leaves the set null, and a null set lists nothing.
 * IsConstructionAllowed requires every filter in a list to agree, so one refusal blocks the
 * blueprint, while a null or empty list allows everything.
 */
using System.Collections.Generic;


using Drasario.Core;

using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public partial class BuildingsConstructionFilter : PermissionFilter
    {
        /// <summary>
        /// With DenyConstructionToUnfiltered only the listed blueprints can be built. With
        /// DenyConstructionToFiltered the listed blueprints are the only ones refused.
        /// </summary>
        public enum FilterType
        {
            DenyConstructionToUnfiltered,
            DenyConstructionToFiltered,
        }

        /// <summary>
        /// Stays null when an array constructor receives null. CanConstruct then treats every
        /// blueprint as unlisted, so DenyConstructionToUnfiltered refuses all of them and
        /// DenyConstructionToFiltered allows all of them.
        /// </summary>
        private HashSet<int> _filteredBuildingsUIDs = null;

        private FilterType _filter = FilterType.DenyConstructionToFiltered;

        public FilterType Filter => _filter;

        /// <summary>
        /// Casts the id to int and defers to the int constructor, so a set is always created here.
        /// </summary>
        public BuildingsConstructionFilter(UniqueId filteredBuildingUID, FilterType filterType) : this((int)filteredBuildingUID, filterType) { }

        public BuildingsConstructionFilter(UniqueId[] filteredBuildingsUIDs, FilterType filterType)
        {
            _filter = filterType;
            if (filteredBuildingsUIDs != null)
            {
                _filteredBuildingsUIDs = new HashSet<int>();
                for (int i = 0; i < filteredBuildingsUIDs.Length; i++)
                {
                    _filteredBuildingsUIDs.Add((int)filteredBuildingsUIDs[i]);
                }
            }
        }

        public BuildingsConstructionFilter(int filteredBuildingUID, FilterType filterType)
        {
            _filteredBuildingsUIDs = new HashSet<int>();
            _filteredBuildingsUIDs.Add(filteredBuildingUID);
            _filter = filterType;
        }

        public BuildingsConstructionFilter(int[] filteredBuildingsUIDs, FilterType filterType)
        {
            _filter = filterType;
            if (filteredBuildingsUIDs != null)
            {
                _filteredBuildingsUIDs = new HashSet<int>(filteredBuildingsUIDs);
            }
        }

        /// <summary>
        /// Filters are combined with AND, and the loop returns false at the first refusal. Example:
        /// with filters [DenyConstructionToFiltered {5}, DenyConstructionToUnfiltered {5, 9}],
        /// blueprint 5 is refused by the first filter, blueprint 9 passes both, and blueprint 7 is
        /// refused by the second.
        /// </summary>
        public static bool IsConstructionAllowed(BuildingBlueprint blueprint, List<BuildingsConstructionFilter> filters)
        {
            if (filters != null && filters.Count > 0)
            {
                for (int i = 0; i < filters.Count; i++)
                {
                    if (!(filters[i].CanConstruct(blueprint)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Whether this filter lets the blueprint be built: a listed blueprint is allowed only by
        /// DenyConstructionToUnfiltered, an unlisted one only by DenyConstructionToFiltered. A null
        /// set lists nothing.
        /// </summary>
        public bool CanConstruct(BuildingBlueprint blueprint)
        {
            bool isFiltered = _filteredBuildingsUIDs != null && _filteredBuildingsUIDs.Contains((int)blueprint.UniqueId);
            // Example: with set {12} and DenyConstructionToUnfiltered, blueprint 12 gives
            // isFiltered true and returns true, while blueprint 7 returns false.
            return _filter == FilterType.DenyConstructionToUnfiltered ? isFiltered : !isFiltered;
        }

        public override void Delete()
        {
            
        }
    }
}
