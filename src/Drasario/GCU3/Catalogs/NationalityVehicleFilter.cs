/*
 * Decides race eligibility by comparing the nationality ID in a vehicle's gameplay description
 * with one stored nationality ID. It does this for both a live VehicleActor and saved vehicle
 * data. The ID comes from deserialization or the constructor, and Accept passes the filter to a
 * visitor.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Core;
    using Drasario.Serialization;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.GCU3.Vehicle;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its origin
    /// </summary>
    public class NationalityVehicleFilter : IVehicleFilter
    {
        #region Properties

        public UniqueId NationalityUId => _nationalityUId;

        #endregion

        #region Members

        [DtdSerializeField]
        [UniqueIdLinker(typeof(Drasario.Racing.Catalogs.VehicleNationality))]
        private UniqueId _nationalityUId = UniqueId.Invalid;

        #endregion Members

        #region Constructors

        public NationalityVehicleFilter()
        {
        }

        public NationalityVehicleFilter(UniqueId nationalityUId)
        {
            _nationalityUId = nationalityUId;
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
            // Exact ID equality allows a single nationality per filter; matching a vehicle against
            // a group of nationalities is what RegionVehicleFilter does through its settings.
            return vehicleActor.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId == _nationalityUId;
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            return vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId == _nationalityUId;
        }

        #endregion IVehicleFilter
    }
}
