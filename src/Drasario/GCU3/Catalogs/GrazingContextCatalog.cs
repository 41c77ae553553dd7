using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Catalog created to retrieve <see cref="Drasario.GCU3.Dynamics.GrazingContextData"/> data
    /// for grazing generation track in specific track events.
    /// </summary>
    public class GrazingContextCatalog
        : IBuildableCatalog<
            GrazingContextCatalog,
            GrazingContextCatalogData,
            GrazingContextDescription>
    {
    }
}
