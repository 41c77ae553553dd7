/*
 * Declares the catalog, database-data and description types for yaw damping contexts, linked
 * through generic type arguments. YawDampingContextData is the payload of each entry.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class YawDampingContextCatalog : IBuildableCatalog<YawDampingContextCatalog, YawDampingContextCatalogData, YawDampingContextDescription>
    {
    }

    public class YawDampingContextCatalogData : IDatabaseData<YawDampingContextDescription, YawDampingContextCatalog>
    {
    }

    public class YawDampingContextDescription : IContextDescription<YawDampingContextData>
    {
    }
}
