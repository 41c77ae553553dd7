/*
 * Decides race eligibility by checking whether a vehicle's model ID is in a serialized list of
 * allowed model IDs. It does this for both a live VehicleActor and saved vehicle data. The list is
 * filled either by deserialization or by a constructor, and Accept hands the filter to a visitor
 * for type-specific handling.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Core;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Serialization;
    using Drasario.GCU3.Vehicle;
    using System.Collections.Generic;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its model
    /// </summary>
    public sealed class ModelVehicleFilter : IVehicleFilter
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(Drasario.Racing.Catalogs.VehicleModel))]
        private List<UniqueId> _eligibleVehicleModelUIDs = new List<UniqueId>();
        public IReadOnlyList<UniqueId> EligibleVehicleModelUIDs => _eligibleVehicleModelUIDs;

        #region Constructors

        public ModelVehicleFilter()
        {
            _eligibleVehicleModelUIDs = new List<UniqueId>();
        }

        /// <summary>
        /// Keeps the caller's List instance rather than a copy, so later changes the caller makes
        /// to that list change which models pass.
        /// </summary>
        public ModelVehicleFilter(List<UniqueId> eligibleVehicleModelUIDs)
        {
            _eligibleVehicleModelUIDs = eligibleVehicleModelUIDs;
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
            // Linear Contains over the list; an empty list makes every vehicle ineligible.
            return _eligibleVehicleModelUIDs.Contains(vehicleActor.VehicleModel.UniqueId);
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            return _eligibleVehicleModelUIDs.Contains(vehicleSaveData.VehicleModel.UniqueId);
        }

        #endregion IVehicleFilter

    }
}
