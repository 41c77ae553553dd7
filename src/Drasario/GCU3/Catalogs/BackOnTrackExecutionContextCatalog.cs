/*
 * Declares the back-on-track execution context catalog, its database data and its description,
 * bound to each other only through the generic arguments of their base types. The description ties
 * contexts to BackOnTrackExecutionContextData.
 */
using Drasario.Core.FileSystem;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Context catalog.
    /// </summary>
    public class BackOnTrackExecutionContextCatalog : IBuildableCatalog<BackOnTrackExecutionContextCatalog, BackOnTrackExecutionContextCatalogData, BackOnTrackExecutionContextDescription>
    {
    }
    
    /// <summary>
    /// Names its catalog as a second generic argument instead of overriding GetCatalogType.
    /// </summary>
    public class BackOnTrackExecutionContextCatalogData : IDatabaseData<BackOnTrackExecutionContextDescription, BackOnTrackExecutionContextCatalog>
    {
    }

    /// <summary>
    /// Description of a context.
    /// </summary>
    public class BackOnTrackExecutionContextDescription : IContextDescription<BackOnTrackExecutionContextData>
    {
    }
}
