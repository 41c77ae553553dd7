/*
 * Abstract data layer shared by vehicle catalogs that adds lookup of a single vehicle model by its
 * model UniqueId to the configuration-aware catalog data. IVehicleCatalog's ContainsVehicleModel
 * and FindVehicleModel forward to TryGetVehicleModel, and each concrete data class decides how its
 * models are indexed for that lookup.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    public abstract class IVehicleCatalogData<DataType, DescriptionType, ConfigurationType, CatalogType> : IConfigurationDatabaseData<DescriptionType, ConfigurationType, CatalogType>
        where DataType : IVehicleCatalogData<DataType, DescriptionType, ConfigurationType, CatalogType>, new()
        where DescriptionType : VehicleDescription, new()
        where ConfigurationType : VehicleCatalogConfigurationDescription, new()
        where CatalogType : IVehicleCatalog<CatalogType, DataType, DescriptionType, ConfigurationType>, new()
    {
        /// <summary>
        /// Per desription vehicle model access, usefull for testing only
        /// </summary>
        /// <param name="vehicleModelUniqueId"></param>
        /// <param name="vehicleModel"></param>
        /// <returns></returns>
        abstract public bool TryGetVehicleModel(UniqueId vehicleModelUniqueId, out VehicleModel vehicleModel);
    }
}
