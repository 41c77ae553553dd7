/*
 * Holds AiRevvDescription entries for the AI revving catalog; GetCatalogType links this data class
 * back to AiRevvCatalog so the two are paired.
 */
using System;

using Drasario.Core.FileSystem;

#pragma warning disable SA1402
#pragma warning disable S2344
namespace Drasario.GCU3.Catalogs
{
    public sealed class AiRevvCatalogData : IDatabaseData<AiRevvDescription>
    {
        public override Type GetCatalogType()
        {
            return typeof(AiRevvCatalog);
        }
    }
}
#pragma warning restore SA1402
#pragma warning restore S2344
