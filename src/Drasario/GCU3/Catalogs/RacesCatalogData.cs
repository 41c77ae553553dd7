/*
 * Stores RaceDescription entries; GetCatalogType names RacesCatalog as the catalog this data
 * belongs to.
 */
using System;

using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

#pragma warning disable SA1402
namespace Drasario.GCU3.Catalogs
{
    public class RacesCatalogData
    : IDatabaseData<
        RaceDescription>
    {
        public override Type GetCatalogType()
        {
            return typeof(RacesCatalog);
        }
    }
}
#pragma warning restore SA1402
