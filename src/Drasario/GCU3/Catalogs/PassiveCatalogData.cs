using Drasario.Core.FileSystem;
using System;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Data definition of the <see cref="PassiveCatalog"/>.
    /// </summary>
    public class PassiveCatalogData
        : IDatabaseData<
            PassiveDescription>
    {
        /// <inheritdoc />
        public override Type GetCatalogType()
        {
            // Maps this data to PassiveCatalog, since the base type does not name the catalog.
            return typeof(PassiveCatalog);
        }
    }
}
