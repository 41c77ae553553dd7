/*
 * Declares the catalog, database-data and description types for wall impact contexts, linked
 * through generic type arguments. WallImpactContextData is the payload of each entry.
 */
using Drasario.Vehicle;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class WallImpactContextCatalog : IBuildableCatalog<WallImpactContextCatalog, WallImpactContextCatalogData, WallImpactContextDescription>
    {
    }

    public class WallImpactContextCatalogData : IDatabaseData<WallImpactContextDescription, WallImpactContextCatalog>
    {
    }

    public class WallImpactContextDescription : IContextDescription<WallImpactContextData>
    {
    }
}
