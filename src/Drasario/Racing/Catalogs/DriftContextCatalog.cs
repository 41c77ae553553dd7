/*
 * Declares the catalog, database-data and description types for drift contexts. They are tied
 * together only through generic type arguments, and DriftContextData is the per-entry payload.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class DriftContextCatalog : IBuildableCatalog<DriftContextCatalog, DriftContextCatalogData, DriftContextDescription>
    {
    }

    public class DriftContextCatalogData : IDatabaseData<DriftContextDescription, DriftContextCatalog>
    {
    }

    public class DriftContextDescription : IContextDescription<DriftContextData>
    {
    }
}
