/*
 * Lists traffic settings assets and finds one by its UniqueId.
 */
using System.Collections.Generic;
using Drasario.Core;
using UnityEngine;

namespace Drasario.GCU3.Traffic
{
    public sealed class TrafficSettingsContainer : ScriptableObject
    {
        [SerializeField]
        private List<TrafficSettings> _trafficSettingsList = new List<TrafficSettings>();

        public IReadOnlyList<TrafficSettings> TrafficSettingsList => _trafficSettingsList;

        public bool TryGetTrafficSetting(UniqueId uniqueId, out TrafficSettings trafficSettings)
        {
            // Linear search in list order that returns the first match, so an entry whose id
            // repeats an earlier one is never returned.
            foreach (var _trafficSettings in _trafficSettingsList)
            {
                if (uniqueId == _trafficSettings.UniqueId)
                {
                    trafficSettings = _trafficSettings;
                    return true;
                }
            }

            // When nothing matches, the out value is null and the method returns false.
            trafficSettings = null;
            return false;
        }
    }
}
