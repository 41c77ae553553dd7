/*
 * Vehicle description extension holding optional serialized minimum and maximum statistics, each
 * returned as a freshly built VehicleStatisticsData.
 */
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Serialization;

namespace Drasario.GCU3.Vehicle
{
    public sealed class MinMaxStatsVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        [DtdSerializeField]
        private DtdSerializableVehicleStatisticsData _minStats;
        
        [DtdSerializeField]
        private DtdSerializableVehicleStatisticsData _maxStats;

        public bool TryGetMinStats(out VehicleStatisticsData minStats)
        {
            // The out value is null and the result false when that bound was not set. Otherwise a
            // new instance is built on every call, so callers never share one object.
            minStats = null;
            
            if (_minStats != null)
            {
                minStats = _minStats.ToVehicleStatisticsData();
                return true;
            }

            return false;
        }

        public bool TryGetMaxStats(out VehicleStatisticsData maxStats)
        {
            maxStats = null;
            
            if (_maxStats != null)
            {
                maxStats = _maxStats.ToVehicleStatisticsData();
                return true;
            }

            return false;
        }
    }
}
