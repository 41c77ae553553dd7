/*
 * Declares the catalog, database-data and description types for air contexts. They are tied
 * together only through generic type arguments, and AirContextData is the per-entry payload.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class AirContextCatalog : IBuildableCatalog<AirContextCatalog, AirContextCatalogData, AirContextDescription>
    {
    }

    public class AirContextCatalogData : IDatabaseData<AirContextDescription, AirContextCatalog>
    {
    }

    public class AirContextDescription : IContextDescription<AirContextData>
    {
    }
}
