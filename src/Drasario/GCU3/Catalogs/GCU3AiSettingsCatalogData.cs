/*
 * Empty type that binds the AI settings description, configuration description and catalog types
 * together through its generic interface.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class GCU3AiSettingsCatalogData : IConfigurationDatabaseData<GCU3AiSettingsDescription, GCU3AiSettingsConfigurationDescription, GCU3AiSettingsCatalog>
    {
    }
}
