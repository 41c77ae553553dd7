/*
 * Database data holding vehicle physics descriptions together with their configuration
 * description.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePhysicsCatalogData : IConfigurationDatabaseData<VehiclePhysicsDescription, VehiclePhysicsConfigurationDescription, VehiclePhysicsCatalog> { }
}
