/*
 * Catalog type tying vehicle physics descriptions to their data and to a shared configuration
 * description.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePhysicsCatalog : IConfigurationBuildableCatalog<VehiclePhysicsCatalog, VehiclePhysicsCatalogData, VehiclePhysicsDescription, VehiclePhysicsConfigurationDescription> { }
}
