using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Data definition of the <see cref="GrazingContextCatalog"/>.
    /// </summary>
    public class GrazingContextCatalogData
        : IDatabaseData<
            GrazingContextDescription,
            GrazingContextCatalog>
    {
    }
}
