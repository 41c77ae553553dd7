/*
 * Serializable mirror of VehicleStatisticsData that stores each statistic as a plain float in
 * fixed units: mass in kilograms, top speed in km/h and braking distance in meters, with the
 * remaining values copied as they are. The constructor flattens the unit-typed values into those
 * floats. ToVehicleStatisticsData rebuilds the unit types from them, so a value comes back in the
 * same units it was stored in.
 */
using Drasario.Core;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Serialization;

namespace Drasario.GCU3.Vehicle
{
    public class DtdSerializableVehicleStatisticsData
    {
        public float MassInKg => _massInKg;
        public float MaxSpeedInKmh => _maxSpeedInKmh;
        public float TimeTo100Kph => _timeTo100Kph;
        public float TimeTo200Kph => _timeTo200Kph;
        public float HorsePower => _horsePower;
        public float BrakingDistanceAt100KphInMeters => _brakingDistanceAt100KphInMeters;
        public float Handling => _handling;
        public float Ip => _ip;

        [DtdSerializeField] private float _massInKg;
        [DtdSerializeField] private float _maxSpeedInKmh;
        [DtdSerializeField] private float _timeTo100Kph;
        [DtdSerializeField] private float _timeTo200Kph;
        [DtdSerializeField] private float _horsePower;
        [DtdSerializeField] private float _brakingDistanceAt100KphInMeters;
        [DtdSerializeField] private float _handling;
        [DtdSerializeField] private float _ip;
        
        public DtdSerializableVehicleStatisticsData(VehicleStatisticsData vehicleStatisticsData)
        {
            // The conversions to kilograms, km/h and meters here must match the FromKilograms,
            // FromKmh and FromMeters calls below, or values would change on the way back.
            _massInKg = vehicleStatisticsData.Mass.ToKilograms();
            _maxSpeedInKmh = vehicleStatisticsData.MaxSpeed.ToKmh();
            _timeTo100Kph = vehicleStatisticsData.TimeTo100Kph;
            _timeTo200Kph = vehicleStatisticsData.TimeTo200Kph;
            _horsePower = vehicleStatisticsData.HorsePower;
            _brakingDistanceAt100KphInMeters=  vehicleStatisticsData.BrakingDistanceAt100Kph.ToMeters();
            _handling = vehicleStatisticsData.Handling;
            _ip = vehicleStatisticsData.Ip;
        }

        public VehicleStatisticsData ToVehicleStatisticsData()
        {
            // Builds a new instance on each call, passing the arguments in the constructor's
            // positional order.
            return new VehicleStatisticsData(
                Weight.FromKilograms(_massInKg),
                Speed.FromKmh(_maxSpeedInKmh),
                _timeTo100Kph,
                _timeTo200Kph,
                _horsePower,
                Distance.FromMeters(_brakingDistanceAt100KphInMeters),
                _handling,
                _ip
            );
        }
    }
}
