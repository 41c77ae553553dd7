/*
 * Holds an ordered list of region assets and looks them up by region id or by a nationality id. In
 * both lookups the first match in list order wins.
 */
using Drasario.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.GCU3.Game
{
    public sealed class RegionSettingsContainer : ScriptableObject
    {
        [SerializeField] private List<RegionSettings> _regionSettings = default;

        public List<RegionSettings> RegionSettings => _regionSettings;

        #region Methods
        /// <summary>
        /// Linear search that returns the first region whose id matches. It returns null when no
        /// region matches, so duplicate ids resolve to the earlier entry.
        /// </summary>
        public RegionSettings GetSettingsOfId(UniqueId settingsUId)
        {
            foreach (var settings in _regionSettings)
            {
                if (settings.UniqueId == settingsUId)
                {
                    return settings;
                }
            }

            return null;
        }

        /// <summary>
        /// If a nationality appears in several regions, the earliest region in the list is
        /// returned. On failure the out value is set to null.
        /// </summary>
        public bool TryGetRegionContainingNationalityOfId(UniqueId nationalityId, out RegionSettings targetRegion)
        {
            foreach (var region in _regionSettings)
            {
                if (region.ContainsNationalityOfId(nationalityId))
                {
                    targetRegion = region;
                    return true;
                }
            }

            targetRegion = null;
            return false;
        }
        #endregion
    }
}
