/*
 * Holds the list of sub-part slots a part type offers; VehiclePartTypeCatalog searches these slots
 * by unique id.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeEligibleSubParts
    {
        [DtdSerializeField]
        private List<VehiclePartTypeSubPartSlot> _slots = new List<VehiclePartTypeSubPartSlot>();

        public List<VehiclePartTypeSubPartSlot> Slots => _slots;
    }
}
