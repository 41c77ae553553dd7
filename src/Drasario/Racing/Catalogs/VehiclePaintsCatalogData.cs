/*
 * Data container type for the paint catalog, declaring no members of its own.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePaintsCatalogData : IConfigurationDatabaseData<VehiclePaintsDescription, VehiclePaintsConfigurationDescription, VehiclePaintsCatalog>
    {
        
    }
}
