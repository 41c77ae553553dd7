/*
 * Catalog type binding paint descriptions to their configuration and data types, with no members
 * of its own.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePaintsCatalog : IConfigurationBuildableCatalog<VehiclePaintsCatalog, VehiclePaintsCatalogData, VehiclePaintsDescription, VehiclePaintsConfigurationDescription>
    {
        
    }
}
