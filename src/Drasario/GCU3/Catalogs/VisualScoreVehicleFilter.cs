/*
 * Decides race eligibility by requiring a vehicle's visual score to be at least a serialized
 * threshold. It does this for both a live VehicleActor and saved vehicle data. The score comes
 * from VisualScoreHelper, and Accept passes the filter to a visitor.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.GCU3.Vehicle;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Serialization;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its visual score
    /// </summary>
    public sealed class VisualScoreVehicleFilter : IVehicleFilter
    {
        #region Members

        [DtdSerializeField]
        private int _visualScoreRequired = default;

        public int VisualScoreRequired => _visualScoreRequired;

        #endregion Members

        #region Constructors

        public VisualScoreVehicleFilter()
        {

        }

        public VisualScoreVehicleFilter(int visualScoreRequired)
        {
            _visualScoreRequired = visualScoreRequired;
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
            // A vehicle whose score cannot be obtained is never eligible, whatever the threshold.
            if (VisualScoreHelper.TryGetVehicleVisualScore(vehicleActor, out int score) == false)
                return false;

            // Inclusive: with a requirement of 3, a score of 3 passes and 2 fails; the default of
            // 0 lets any non-negative score through.
            return _visualScoreRequired <= score;
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            if (VisualScoreHelper.TryGetVehicleVisualScore(vehicleSaveData, out int score) == false)
                return false;

            return _visualScoreRequired <= score;
        }


        #endregion IVehicleFilter
    }
}
