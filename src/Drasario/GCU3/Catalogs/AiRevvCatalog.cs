/*
 * Declares a catalog of AiRevvDescription entries backed by AiRevvCatalogData, adding no members
 * of its own.
 */
using Drasario.Core.FileSystem;

#pragma warning disable S2344
namespace Drasario.GCU3.Catalogs
{
    public sealed class AiRevvCatalog : IBuildableCatalog<
        AiRevvCatalog,
        AiRevvCatalogData,
        AiRevvDescription>
    {
    }
}
#pragma warning restore S2344
