using Drasario.Core.FileSystem;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Shared base for all vehicle catalogs defined
    /// </summary>
    public abstract class IVehicleCatalog<CatalogType, DataType, DescriptionType, ConfigurationType> : IConfigurationBuildableCatalog<CatalogType, DataType, DescriptionType, ConfigurationType>, IVehicleCatalog
        where CatalogType : IVehicleCatalog<CatalogType, DataType, DescriptionType, ConfigurationType>, new()
        where DataType : IVehicleCatalogData<DataType, DescriptionType, ConfigurationType, CatalogType>, new()
        where DescriptionType : VehicleDescription, new()
        where ConfigurationType : VehicleCatalogConfigurationDescription, new()
    {
        // Find a vehicle description by its uniqueId
        public DescriptionType FindVehicleDescription(UniqueId uniqueId)
        {
            // Returns whatever the data layer returns for an unknown id; no lookup or null check
            // happens here.
            return Data.GetDescription(uniqueId);
        }

        // Find if a vehicle model description contain a certain model uniqueId
        // usefull for testing stuff
        public bool ContainsVehicleModel(UniqueId vehicleModelUniqueId)
        {
            // The first call builds the model index in the data, so it can cost a full pass over
            // every description.
            return Data.TryGetVehicleModel(vehicleModelUniqueId, out _);
        }

        // Find a vehicle model by its model uniqueId
        // usefull for testing
        public VehicleModel FindVehicleModel(UniqueId vehicleModelUniqueId)
        {
            // Returns null rather than throwing when the model id is not registered.
            if (Data.TryGetVehicleModel(vehicleModelUniqueId, out VehicleModel vehicleModel))
            {
                return vehicleModel;
            }
            return null;
        }

        /// <summary>
        /// Non-generic access for callers that hold only the IVehicleCatalog interface, such as the
        /// post-deserialize steps.
        /// </summary>
        public IDatabaseData GetData()
        {
            return Data;
        }
    }

}
