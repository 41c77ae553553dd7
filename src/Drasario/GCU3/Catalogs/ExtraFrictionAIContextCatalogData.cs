using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Data definition of the <see cref="ExtraFrictionAIContextCatalog"/>.
    /// </summary>
    public class ExtraFrictionAIContextCatalogData
        : IDatabaseData<
            ExtraFrictionAIContextDescription,
            ExtraFrictionAIContextCatalog>
    {
    }
}
