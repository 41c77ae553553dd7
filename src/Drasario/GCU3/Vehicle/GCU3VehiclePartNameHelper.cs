/*
 * Finds a display name for a part id by scanning every vehicle description in the catalog and
 * taking the first that holds the part. It prefers the localized name and falls back to ToString
 * when that is null or whitespace; no match logs an error and returns an empty string.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Vehicle
{
    public static class GCU3VehiclePartNameHelper
    {
        public static string ComputeVehiclePartNameFromId(in UniqueId vehiclePartId)
        {
            VehiclePart vehiclePart;
            foreach(var vehicleDescription in BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                .GetCatalog<VehicleCatalog>().Data.Descriptions)
            {
                if (vehicleDescription.TryGetPart(vehiclePartId, out vehiclePart))
                {
                    var vehiclePartName = vehiclePart.GetLocalizedName();
                    return vehiclePartName.IsNullOrWhiteSpace()? vehiclePart.ToString() : vehiclePartName;
                }
            }

            IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(GCU3VehiclePaintNameHelper), $"Could not retrieve part name for part id : {vehiclePartId}.");
            return string.Empty;
        }
    }
}
