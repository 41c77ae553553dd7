/*
 * Decides race eligibility by testing whether a vehicle's performance index lies inside a
 * serialized minimum/maximum pair, inclusive at both ends. Live vehicles are read from their
 * statistics module's latest data and saved vehicles from their stored PI. Accept passes the
 * filter to a visitor.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Serialization;
    using Drasario.GCU3.Vehicle;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its performance index
    /// </summary>
    public sealed class PIRangeVehicleFilter : IVehicleFilter
    {
        #region Proprerties

        public float MinimumIP => _minimumIP;
        public float MaximumIP => _maximumIP;

        #endregion Proprerties

        #region Members

        [DtdSerializeField]
        private float _minimumIP;

        [DtdSerializeField]
        private float _maximumIP;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Leaves both bounds at 0 until deserialization fills them, so meanwhile only a PI of
        /// exactly 0 passes.
        /// </summary>
        public PIRangeVehicleFilter()
        {

        }

        public PIRangeVehicleFilter(float minimumIP, float maximumIP)
        {
            _minimumIP = minimumIP;
            _maximumIP = maximumIP;
        }

        #endregion

        #region IVehicleFilterVisitable

        public void Accept(IVehicleFilterVisitor visitor)
        {
            visitor.Visit(this);
        }

        #endregion

        #region IVehicleFilter

        public bool IsEligible(VehicleActor vehicleActor)
        {
            float currentVehicleIP = vehicleActor.StatisticsModule.LatestData.Ip;
            // Example with bounds 400 and 500: a PI of 500 passes and 500.1 fails; if the minimum
            // exceeds the maximum, no vehicle passes.
            return currentVehicleIP >= _minimumIP && currentVehicleIP <= _maximumIP;
        }
        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            return vehicleSaveData.PI >= _minimumIP && vehicleSaveData.PI <= _maximumIP;
        }

        #endregion IVehicleFilter
    }
}
