using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Handle specific settings for GCU 3 AI.
    /// </summary>
    public sealed class GCU3AiSettingsPreset
    {
        /// <summary>
        /// Defaults to UniqueId.Invalid, so a preset saved without a link points at no overtaking
        /// settings; the linker attribute restricts the id to AiOvertakingSettings assets.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(AiOvertakingSettings))]
        private UniqueId _aiOvertakingSettingsUid = UniqueId.Invalid;

        /// <summary>
        /// The GCU3 Ai settings.
        /// </summary>
        public UniqueId AiOvertakingSettingsUid => _aiOvertakingSettingsUid;

        /// <summary>
        /// Linked only to GCU3AiRoutePlanificationSettings assets and left Invalid until one is
        /// chosen.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(GCU3AiRoutePlanificationSettings))]
        private UniqueId _aiRoutePlanificationSettingsUid = UniqueId.Invalid;

        /// <summary>
        /// The GCU3 Ai settings.
        /// </summary>
        public UniqueId AiRoutePlanificationSettingsUid => _aiRoutePlanificationSettingsUid;
        
        /// <summary>
        /// Linked only to GCU3AiHeatmapSettings assets; exposed under the property
        /// HeatmapSettingsSettingsUid.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(GCU3AiHeatmapSettings))]
        private UniqueId _heatmapSettingsUid = UniqueId.Invalid;

        /// <summary>
        /// The Heatmap settings.
        /// </summary>
        public UniqueId HeatmapSettingsSettingsUid => _heatmapSettingsUid;
    }
}
