/*
 * Binds traffic dynamics descriptions to TrafficDynamicsCatalog; it adds no members.
 */
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    public class TrafficDynamicsCatalogData : IDatabaseData<TrafficDynamicsDescription, TrafficDynamicsCatalog>
    {
    }
}
