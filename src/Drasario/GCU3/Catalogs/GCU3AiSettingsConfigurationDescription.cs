/*
 * Describes AI configuration as a default preset id plus a container of overtaking, route planning
 * and heatmap settings lists. RegisterToDatabase hands each whole list to
 * BlobifiableHelpers.TryAdd, paired with its blob type. UnregisterFromDatabase walks the same
 * three lists and removes each entry through TryRemove, so both methods work over the same
 * container contents.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class GCU3AiSettingsConfigurationDescription : IDescription
    {
        /// <summary>
        /// Refers to a GCU3AiSettingsDescription entry, as the linker attribute states, and
        /// defaults to UniqueId.Invalid.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(GCU3AiSettingsDescription))]
        private UniqueId _defaultAiSettingsPreset = UniqueId.Invalid;
        [DtdSerializeField]
        private GCU3AiSettingsContainer _aiSettingsContainer = new GCU3AiSettingsContainer();

        public UniqueId DefaultAiSettings => _defaultAiSettingsPreset;
        
        public GCU3AiSettingsContainer SettingsContainer => _aiSettingsContainer;

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<AiOvertakingSettings, AiOvertakingSettingsBlob>(SettingsContainer.OvertakingSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<GCU3AiRoutePlanificationSettings, AiRoutePlanificationParametersBlob>(SettingsContainer.RoutePlanificationSettings, blobAssetDatabase);
            BlobifiableHelpers.TryAdd<GCU3AiHeatmapSettings, AiHeatmapSettingsBlob>(SettingsContainer.HeatmapSettings, blobAssetDatabase);
        }
        
        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            GCU3AiSettingsContainer settingsContainer = SettingsContainer;

            // Each count is read once before its loop, so removal expects the lists not to change
            // size while TryRemove runs.
            int overtakingSettingsCount = settingsContainer.OvertakingSettings.Count;
            for (int i = 0; i < overtakingSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove(settingsContainer.OvertakingSettings[i], blobAssetDatabase);
            }

            int aiRoutePlanificationSettingsCount = settingsContainer.RoutePlanificationSettings.Count;
            for (int i = 0; i < aiRoutePlanificationSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove(settingsContainer.RoutePlanificationSettings[i], blobAssetDatabase);
            }

            int aiHeatmapSettingsCount = settingsContainer.HeatmapSettings.Count;
            for (int i = 0; i < aiHeatmapSettingsCount; i++)
            {
                BlobifiableHelpers.TryRemove(settingsContainer.HeatmapSettings[i], blobAssetDatabase);
            }
        }
    }
}
