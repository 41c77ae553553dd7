/*
 * Holds a serialized list of vehicle category IDs as a race restriction, exposes it read-only and
 * hands itself to a visitor through Accept. The list can come from deserialization, from a whole
 * list or from a single ID.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Core;
    using Drasario.Racing.Actor.VehicleActor;
    using Drasario.Serialization;
    using Drasario.GCU3.Vehicle;
    using System.Collections.Generic;

    /// <summary>
    /// Filter to determine whether or not a car is valid for a race based on its category
    /// </summary>
    public sealed class VehicleCategoryVehicleFilter : IVehicleFilter
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehicleCategory))]
        private List<UniqueId> _eligibleVehicleCategoryUIDs = new List<UniqueId>();
        public IReadOnlyList<UniqueId> EligibleVehicleCategoryUIDs => _eligibleVehicleCategoryUIDs;


        #region Constructors

        public VehicleCategoryVehicleFilter()
        {
            _eligibleVehicleCategoryUIDs = new List<UniqueId>();
        }

        /// <summary>
        /// Stores the caller's list instance itself; the in modifier passes the reference read-only
        /// but does not copy the list, so later edits by the caller show here.
        /// </summary>
        public VehicleCategoryVehicleFilter(in List<UniqueId> eligibleVehicleCategoryUIDs)
        {
            _eligibleVehicleCategoryUIDs = eligibleVehicleCategoryUIDs;
        }

        public VehicleCategoryVehicleFilter(in UniqueId eligibleVehicleCategoryUID)
        {
            // Wraps one category ID in a fresh single-element list, so the rest of the class
            // handles one category and many categories the same way.
            _eligibleVehicleCategoryUIDs = new List<UniqueId>() { eligibleVehicleCategoryUID };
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
            return true;
        }

        public bool IsEligible(GCU3VehicleSaveData vehicleSaveData)
        {
            return true;
        }

        #endregion IVehicleFilter
    }
}
