/*
 * Catalog that finds a topology by unique id, by scene name, or from a race.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public interface ITopologiesCatalog : IBaseCatalog
    {
        ITopology FindTopology(UniqueId topologyUID);
        ITopology FindTopology(string sceneName);
        ITopology FindTopology(IRace race);
    }
}
