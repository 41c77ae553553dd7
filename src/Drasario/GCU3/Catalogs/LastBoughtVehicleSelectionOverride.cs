/*
 * Offers only the last entry of the player's saved vehicle list, read from the player save module
 * of the save strategy.
 */
using System.Collections.Generic;

using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.Catalogs
{
    public sealed class LastBoughtVehicleSelectionOverride : IVehicleSelectionOverride
    {
        public List<GCU3VehicleSaveData> AvailableVehicles()
        {
            List<GCU3VehicleSaveData> resultVehicleData = new List<GCU3VehicleSaveData>();
            List<GCU3VehicleSaveData> vehicleData = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<Game.Save.GCU3PlayerSaveModule>().PlayerSaveData.Vehicles;

            // An empty save list yields an empty result list rather than null.
            if (vehicleData.Count > 0)
            {
                resultVehicleData.Add(vehicleData[vehicleData.Count - 1]);
            }
            return resultVehicleData;
        }
    }
}
