/*
 * Declares the catalog, database-data and description types for wall damping contexts. The three
 * are bound through generic type arguments, and WallDampingContextData is the payload of each
 * entry.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class WallDampingContextCatalog : IBuildableCatalog<WallDampingContextCatalog, WallDampingContextCatalogData, WallDampingContextDescription>
    {
    }

    public class WallDampingContextCatalogData : IDatabaseData<WallDampingContextDescription, WallDampingContextCatalog>
    {
    }

    public class WallDampingContextDescription : IContextDescription<WallDampingContextData>
    {
    }
}
