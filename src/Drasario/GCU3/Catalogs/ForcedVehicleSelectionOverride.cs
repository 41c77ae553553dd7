/*
 * A vehicle selection override that offers a fixed list of vehicle configurations, each turned
 * into new save data carrying one shared engine distance.
 */
using System.Collections.Generic;

using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public sealed class ForcedVehicleSelectionOverride : IVehicleSelectionOverride
    {
        /// <summary>
        /// Factor from kilometres to metres, since the designer enters the engine distance in
        /// kilometres.
        /// </summary>
        private float KM_TO_M = 1000f;

        [DtdSerializeField]
        private List<VehicleConfiguration> _forcedVehicles = new List<VehicleConfiguration>();

        [DtdSerializeField]
        private float _engineDistanceInKM;

        public List<GCU3VehicleSaveData> AvailableVehicles()
        {
            List<GCU3VehicleSaveData> resultVehicleData = new List<GCU3VehicleSaveData>();
            foreach (VehicleConfiguration forcedVehicleData in _forcedVehicles)
            {
                GCU3VehicleSaveData vehicleData = forcedVehicleData.GenerateVehicleSaveData();
                // Example: an _engineDistanceInKM of 2.5 sets EngineDistance to 2500 on every
                // generated vehicle.
                vehicleData.EngineDistance = _engineDistanceInKM * KM_TO_M;
                resultVehicleData.Add(vehicleData);
            }

            return resultVehicleData;
        }
    }
}
