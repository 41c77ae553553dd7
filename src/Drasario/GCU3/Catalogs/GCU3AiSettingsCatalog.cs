/*
 * Hands blob registration and removal for the AI settings to the configuration in Data, so this
 * catalog holds no blob state of its own.
 */
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Registers and unregisters the configured AI setting blobs; it does nothing when no
    /// configuration is loaded.
    /// </summary>
    public sealed class GCU3AiSettingsCatalog : IConfigurationBuildableCatalog<GCU3AiSettingsCatalog, GCU3AiSettingsCatalogData, GCU3AiSettingsDescription, GCU3AiSettingsConfigurationDescription>, IBlobAssetDatabaseRegistrar
    {
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            GCU3AiSettingsConfigurationDescription configuration = Data.Configuration;
            
            // Both methods read Data.Configuration at call time, so replacing the configuration
            // between them unregisters the new one's blobs, not the old.
            configuration?.RegisterToDatabase(blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            GCU3AiSettingsConfigurationDescription configuration = Data.Configuration;

            configuration?.UnregisterFromDatabase(blobAssetDatabase);
        }
    }
}
