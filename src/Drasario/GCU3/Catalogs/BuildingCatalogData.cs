/*
 * Building catalog data typed on group and configuration descriptions; GetCatalogType names
 * BuildingCatalog as the catalog built from it.
 */
using System;
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    public class BuildingCatalogData : IConfigurationDatabaseData<BuildingGroupDescription, BuildingConfigurationDescription>
    {
        /// <inheritdoc />
        public override Type GetCatalogType()
        {
            return typeof(BuildingCatalog);
        }
    }
}
