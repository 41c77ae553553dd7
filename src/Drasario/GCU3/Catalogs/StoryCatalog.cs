using Drasario.Core.FileSystem;
#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Represent a catalog of Races (changed to StoryCatalog to avoid confusion with Race like Rally)
    /// </summary>
    public sealed class StoryCatalog : IBuildableCatalog<StoryCatalog, StoryCatalogData, BookDescription>
    {
    }
}
