using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Localization;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Group vehicle parts inside of same type.
    /// These groups are used for filtering/ordering and displaying parts for the user.
    /// </summary>
    [Serializable]
    public sealed class VehiclePartsGroup
    {
        #region PRIVATE FIELDS

        [DtdSerializeField]
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePart))]
        private List<UniqueId> _vehicleParts;
        #endregion

        #region PUBLIC PROPERTIES

        public UniqueId VehiclePartTypeId => _vehiclePartTypeId;
        public LocalizedString LocalizedString => _groupNamelocalizedString;
        #region DTDSERIALIZEFIELD

        [DtdSerializeField]
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private UniqueId _vehiclePartTypeId = UniqueId.Invalid;

        [DtdSerializeField]
        [SerializeField]
        private LocalizedString _groupNamelocalizedString = new LocalizedString();

        #endregion

        #endregion

        #region PUBLIC METHODS
        /// <summary>
        /// Lookup is a linear scan by id equality; a duplicate id in the list changes nothing.
        /// </summary>
        public bool ContainsVehiclePart(UniqueId vehiclePartId)
        {
            // Throws if _vehicleParts was never assigned, which happens when the group was not
            // deserialized.
            return _vehicleParts.Contains(vehiclePartId);
        }
        #endregion
    }

    /// <summary>
    /// Data serialized in static file.
    /// Groups parts to sort and filter inside of the store.
    /// </summary>
    [UseVisualElements]
    public sealed class VehiclePartsGroupData : ScriptableObject
    {
        #region PUBLIC METHODS
        /// <summary>
        /// Retreve the VehiclePart Group using the VehiclePart unique ID AND vehiclePartType UID
        /// </summary>
        public bool TryGetVehiclePartsGroupForVehiclePart(UniqueId vehiclePartId, UniqueId vehiclePartTypeId, out VehiclePartsGroup vehiclePartsGroup)
        {
            // Each group is matched on part type first, so a part id listed under a group of
            // another type is never returned.
            foreach(VehiclePartsGroup candidateGroup in _vehiclePartsGroup)
            {
                if (vehiclePartTypeId != candidateGroup.VehiclePartTypeId)
                    continue;

                if (candidateGroup.ContainsVehiclePart(vehiclePartId))
                {
                    vehiclePartsGroup = candidateGroup;
                    return true;
                }
                    
            }
            // Even on a miss, the common group is handed back so callers can still display the
            // part; the false return tells them no specific group matched.
            vehiclePartsGroup = _commonVehiclePartsGroup;
            return false;
        }

        /// <summary>
        /// Create new list of VehiclePartsGroup based on the order in VehiclePartDataGroup.
        /// Common groupe should be add at the beginning of the list.
        /// Other groups are added afterwards, in the order of this data.
        /// </summary>
        public List<VehiclePartsGroup> SortVehiclePartsGroup(IList<VehiclePartsGroup> vehiclePartsGroup)
        {
            List<VehiclePartsGroup> newList = new List<VehiclePartsGroup>();
            foreach (VehiclePartsGroup vehiclePartsGroupTemp in vehiclePartsGroup)
            {
                // Reference equality is used, so only the exact common group instance is moved to
                // the front, and it is added once for each time it occurs in the input.
                if (vehiclePartsGroupTemp == _commonVehiclePartsGroup)
                {
                    newList.Add(vehiclePartsGroupTemp);
                }
            }

            // The outer loop follows the data order and the inner loop the input, so the output
            // follows this asset's order. Input groups unknown to _vehiclePartsGroup are dropped.
            foreach (VehiclePartsGroup vehiclePartsGroupData in _vehiclePartsGroup)
            {
                foreach (VehiclePartsGroup vehiclePartsGroupTemp in vehiclePartsGroup )
                {
                    if (vehiclePartsGroupTemp == vehiclePartsGroupData)
                    {
                        newList.Add(vehiclePartsGroupTemp);
                    }
                }
            }

            return newList;
        }
        #endregion

        #region PRIVATE FIELDS
        [SerializeField]
        private VehiclePartsGroup _commonVehiclePartsGroup;
        [SerializeField]
        private List <VehiclePartsGroup> _vehiclePartsGroup;
        #endregion
    }
}
