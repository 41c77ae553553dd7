using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Catalog created to retrieve passive instances.
    /// </summary>
    public class PassiveCatalog
        : IBuildableCatalog<
            PassiveCatalog,
            PassiveCatalogData,
            PassiveDescription>
    {
    }
}
