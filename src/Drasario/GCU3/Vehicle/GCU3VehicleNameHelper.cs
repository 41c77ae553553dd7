/*
 * Builds a vehicle display name made of the name, a space, an apostrophe and the last two digits
 * of the year. The input can be a model id, save data or a description, and the first two
 * overloads funnel into the description one.
 */
using Drasario.Core.FileSystem;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.GCU3.Vehicle
{
    public static class GCU3VehicleNameHelper
    {
        public static string ComputeVehicleNameFromModelId(in UniqueId vehicleModelId)
        {
            VehicleModel vehicleModel = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>().FindVehicleModel(vehicleModelId);

            // An unknown model id yields an empty string rather than a placeholder name.
            if (vehicleModel == null)
                return string.Empty;

            var vehicleDescription = vehicleModel.VehicleDescription;
            return ComputeVehicleName(in vehicleDescription);
        }

        public static string ComputeVehicleName(in VehicleSaveData vehicleSaveData)
        {
            var vehicleDescription = vehicleSaveData.FindVehicleDescription();
            return ComputeVehicleName(in vehicleDescription);
        }

        public static string ComputeVehicleName(in VehicleDescription description)
        {
            if (description == null)
                return "Unkown Vehicle";
            var carName = string.IsNullOrEmpty(description.Gameplay.Name) ? "Unnamed Vehicle" : description.Gameplay.Name;
            // Only a four-character year is used: "1998" gives "Name '98", while null, empty or
            // "98" fall back to "0000" and give "'00". The fixed length keeps the index reads
            // below in range.
            var year = string.IsNullOrEmpty(description.Gameplay.Year) || description.Gameplay.Year.Length != 4 ? "0000" : description.Gameplay.Year;

            var firstChar = '\'';
            var secondChar = year[2];
            var thirdChar = year[3];

            return $"{carName} {firstChar}{secondChar}{thirdChar}";
        }
    }
}
