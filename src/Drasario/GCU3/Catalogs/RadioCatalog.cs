using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Catalog created to retrieve <see cref="RadioDescription"/> data.
    /// </summary>
    public sealed class RadioCatalog
        : IConfigurationBuildableCatalog<
            RadioCatalog,
            RadioCatalogData,
            RadioDescription,
            RadioCatalogConfiguration>
    {
    }
}
