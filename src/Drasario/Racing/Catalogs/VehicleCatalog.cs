/*
 * Concrete vehicle catalog: the shared vehicle catalog base bound to VehicleCatalogData,
 * VehicleDescription and its configuration type.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public class VehicleCatalog : IVehicleCatalog<VehicleCatalog, VehicleCatalogData, VehicleDescription, VehicleCatalogConfigurationDescription>
    {


    }
}
