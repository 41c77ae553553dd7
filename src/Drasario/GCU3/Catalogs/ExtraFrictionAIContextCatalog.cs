using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Catalog created to retrieve <see cref="Drasario.GCU3.Dynamics.ExtraFrictionAIContextData"/> data
    /// for ExtraFriction generation track in specific track events.
    /// </summary>
    public class ExtraFrictionAIContextCatalog
        : IBuildableCatalog<
            ExtraFrictionAIContextCatalog,
            ExtraFrictionAIContextCatalogData,
            ExtraFrictionAIContextDescription>
    {
    }
}
