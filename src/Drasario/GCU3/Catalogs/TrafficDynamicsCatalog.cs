/*
 * Holds traffic dynamics descriptions and registers their blob assets into a BlobAssetDatabase, or
 * removes them again. Both operations are delegated to BlobAssetHelper with the catalog's Data.
 */
using Drasario.Core.DOTS;
using Drasario.Core.FileSystem;
using Drasario.DOTS;

namespace Drasario.GCU3.Catalogs
{
    public class TrafficDynamicsCatalog : IBuildableCatalog<TrafficDynamicsCatalog, TrafficDynamicsCatalogData, TrafficDynamicsDescription>, IBlobAssetDatabaseRegistrar
    {
        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobAssetHelper.RegisterToDatabase(Data, this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobAssetHelper.UnregisterFromDatabase(Data, this, blobAssetDatabase);
        }
    }
}
