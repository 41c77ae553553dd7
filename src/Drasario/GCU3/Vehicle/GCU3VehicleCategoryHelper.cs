/*
 * Static lookups of vehicle categories through the GCU3 configuration extension of the vehicle
 * catalog. The extension is fetched from the DatabaseManager scene singleton on every call, so
 * that singleton must exist before any method here runs. A category is found either from a float
 * value, delegated to the extension's TryGetVehicleCategory, or by its unique id, searched here.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;
using System;

namespace Drasario.GCU3.Vehicle
{
    public static class GCU3VehicleCategoryHelper
    {
        /// <summary>
        /// Resolves both bounds independently: minIp 400 and maxIp 700 give the categories found
        /// for 400 and for 700, and each side is looked up separately.
        /// </summary>
        public static Tuple<VehicleCategory, VehicleCategory> GetCategoryRange(float minIp, float maxIp)
        {
            VehicleCategory minIpCategory = GetCategoryOfIp(minIp);
            VehicleCategory maxIpCategory = GetCategoryOfIp(maxIp);

            return new Tuple<VehicleCategory, VehicleCategory>(minIpCategory, maxIpCategory);
        }

        public static VehicleCategory GetCategoryOfIp(float vehicleIp)
        {
            VehicleCatalog vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehicleCatalog>();
            var vehicleExtension = vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();
            // On failure an error is logged, but whatever the failed lookup wrote to the out value
            // is still returned.
            if (!vehicleExtension.TryGetVehicleCategory(vehicleIp, out VehicleCategory category))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(GCU3VehicleCategoryHelper), $"Can't find category with a vehicle of Ip {vehicleIp}");
            }
            return category;
        }

        /// <summary>
        /// Same lookup as GetCategoryOfIp without logging, for callers that handle a miss
        /// themselves.
        /// </summary>
        public static bool TryGetVehicleCategoryFromPI(in float vehiclePI, out VehicleCategory vehicleCategory)
        {
            var vehicleCatalogConfigurationExtension = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>().Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();

            return vehicleCatalogConfigurationExtension.TryGetVehicleCategory(vehiclePI, out vehicleCategory);
        }

        public static bool TryGetVehicleCategory(UniqueId categoryUniqueId, out VehicleCategory category)
        {
            var vehicleCatalogConfigurationExtension = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>().Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();
            var categories = vehicleCatalogConfigurationExtension.Categories;
            // Null entries are skipped; the first category with a matching id wins, and no match
            // gives null and false.
            for (int i = 0, length = categories.Count; i < length; ++i)
            {
                var currentCategory = categories[i];
                if (currentCategory != null && currentCategory.UniqueId == categoryUniqueId)
                {
                    category = currentCategory;
                    return true;
                }
            }
            category = null;
            return false;
        }
    }
}
