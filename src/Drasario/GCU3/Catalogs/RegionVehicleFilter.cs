/*
 * Decides race eligibility by looking up a RegionSettings entry by its stored ID and asking
 * whether it contains the vehicle's nationality ID. It does this for both a live VehicleActor and
 * saved vehicle data. The settings come from the RegionSettingsContainer held by DatabaseManager's
 * instance and are fetched again on every check rather than cached. Accept passes the filter to a
 * visitor.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Core;
    using Drasario.Core.FileSystem;
    using Drasario.GCU3.Game;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Racing.Catalogs;
    using Drasario.Serialization;
    using Drasario.GCU3.Vehicle;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its origin
    /// </summary>
    public class RegionVehicleFilter : IVehicleFilter
    {
        #region Properties

        public UniqueId RegionSettingsUId => _regionSettingsUId;

        #endregion

        #region Members

        [DtdSerializeField]
        [UniqueIdLinker(typeof(RegionSettings))]
        private UniqueId _regionSettingsUId = UniqueId.Invalid;

        #endregion Members

        #region Constructors

        public RegionVehicleFilter()
        {
        }

        public RegionVehicleFilter(UniqueId regionSettingsUId)
        {
            _regionSettingsUId = regionSettingsUId;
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
            // Region membership is decided by the settings entry, not here: the vehicle passes
            // when that entry's ContainsNationalityOfId accepts its nationality ID.
            return DatabaseManager.Instance.GetScriptableObject<RegionSettingsContainer>().GetSettingsOfId(_regionSettingsUId).ContainsNationalityOfId(vehicleActor.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId);
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            return DatabaseManager.Instance.GetScriptableObject<RegionSettingsContainer>().GetSettingsOfId(_regionSettingsUId).ContainsNationalityOfId(vehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId);
        }

        #endregion IVehicleFilter
    }
}
