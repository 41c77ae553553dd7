/*
 * Declares the catalog, database-data and description types for leveled drift contexts. The three
 * are bound through generic type arguments, and LeveledDriftContextData is the payload of each
 * entry.
 */
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class LeveledDriftContextCatalog : IBuildableCatalog<LeveledDriftContextCatalog, LeveledDriftContextCatalogData, LeveledDriftContextDescription>
    {
    }

    public class LeveledDriftContextCatalogData : IDatabaseData<LeveledDriftContextDescription, LeveledDriftContextCatalog>
    {
    }

    public class LeveledDriftContextDescription : IContextDescription<LeveledDriftContextData>
    {
    }
}
