/*
 * Decides race eligibility by parsing the build year string from a vehicle's gameplay description
 * and testing it against a serialized inclusive year range. It does this for both a live
 * VehicleActor and saved vehicle data. Accept passes the filter to a visitor.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Serialization;
    using Drasario.GCU3.Vehicle;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its year of build
    /// </summary>
    public sealed class YearRangeVehicleFilter : IVehicleFilter
    {
        #region Properties

        public int MinConstructionYear => _minConstructionYear;
        public int MaxConstructionYear => _maxConstructionYear;

        #endregion

        #region Members

        [DtdSerializeField]
        private int _minConstructionYear;

        [DtdSerializeField]
        private int _maxConstructionYear;

        #endregion Members

        #region Constructors

        /// <summary>
        /// Leaves both years at 0 until deserialization fills them.
        /// </summary>
        public YearRangeVehicleFilter()
        {
        }

        public YearRangeVehicleFilter(int minConstructionYear, int maxConstructionYear)
        {
            _minConstructionYear = minConstructionYear;
            _maxConstructionYear = maxConstructionYear;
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
            // int.Parse throws FormatException for a non-numeric year and OverflowException for
            // one outside the int range, so a malformed description throws out of the check
            // instead of returning false.
            int constructionYear = int.Parse(vehicleActor.VehicleModel.VehicleDescription.Gameplay.Year);

            // Example with the range 1960 to 1969: "1969" passes and "1970" fails.
            return constructionYear >= _minConstructionYear && constructionYear <= _maxConstructionYear;
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            int constructionYear = int.Parse(vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Year);

            return constructionYear >= _minConstructionYear && constructionYear <= _maxConstructionYear;
        }

        #endregion IVehicleFilter
    }
}
