using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Defines catalog "TopologiesCatalog" data.
    /// </summary>
    public class TopologiesCatalogData : IDatabaseData<TopologyDescription, TopologiesCatalog>
    {
    }
}
