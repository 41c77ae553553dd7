/*
 * Binds track descriptions and the tracks configuration to TracksCatalog through the generic base;
 * it adds nothing.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    public class TracksCatalogData : IConfigurationDatabaseData<TrackDescription, TracksCatalogConfiguration, TracksCatalog>
    {
    }
}
