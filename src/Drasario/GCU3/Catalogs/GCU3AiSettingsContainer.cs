/*
 * Stores the three preset kinds in separate serialized lists and answers id lookups for each
 * through one shared generic search, so all three getters have the same first-match and
 * null-on-miss behaviour.
 */
using System.Collections.Generic;
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Lists of AI setting presets, looked up by unique id.
    /// </summary>
    public sealed class GCU3AiSettingsContainer
    {
        [DtdSerializeField]
        private List<AiOvertakingSettings> _overtakingSettings = new List<AiOvertakingSettings>();
        [DtdSerializeField]
        private List<GCU3AiRoutePlanificationSettings> _routePlanificationSettings = new List<GCU3AiRoutePlanificationSettings>();
        [DtdSerializeField]
        private List<GCU3AiHeatmapSettings> _heatmapSettings = new List<GCU3AiHeatmapSettings>();

        /// <summary>
        /// These return the live lists, not copies; items added or removed through them change what
        /// the configuration description later blobifies and unregisters.
        /// </summary>
        public List<AiOvertakingSettings> OvertakingSettings => _overtakingSettings;
        public List<GCU3AiRoutePlanificationSettings> RoutePlanificationSettings => _routePlanificationSettings;
        public List<GCU3AiHeatmapSettings> HeatmapSettings => _heatmapSettings;
        
        public AiOvertakingSettings GetOvertakingSettings(UniqueId uniqueId)
        {
            // With an empty list the loop body never runs and the result is null.
            return GetSettingsFromId(uniqueId, _overtakingSettings);
        }

        public GCU3AiRoutePlanificationSettings GetRoutePlanificationSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _routePlanificationSettings);
        }

        public GCU3AiHeatmapSettings GetHeatmapSettings(UniqueId uniqueId)
        {
            return GetSettingsFromId(uniqueId, _heatmapSettings);
        }

        /// <summary>
        /// Linear search that returns the first match, or null when nothing matches. With duplicate
        /// ids, the later ones are never returned.
        /// </summary>
        private static T GetSettingsFromId<T>(UniqueId uniqueId, List<T> settings) where T : class, IUnique
        {
            // Each lookup walks the list from the start, so its cost grows with the number of
            // presets of that kind.
            foreach (T setting in settings)
            {
                UniqueId settingUniqueId = setting.UniqueId;
                
                if (settingUniqueId.Equals(uniqueId))
                {
                    return setting;
                }
            }

            // A lookup with UniqueId.Invalid, the configuration's initial default, also ends here
            // unless some preset carries that id.
            return null;
        }
    }
}
