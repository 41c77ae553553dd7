/*
 * Serialized record for one DLC identifier: whether it unlocks the vehicle itself, and which parts
 * it unlocks, listed by UniqueId.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.StoreContent;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DLCVehicleUnlockDescription
    {
        public DrasarioGUID DlcIdentifier => _dlcIdentifier;
        public bool IsVehicleUnlocked => _isVehicleUnlocked;
        public List<UniqueId> UnlockedParts => _unlockedParts;

        [DtdSerializeField, DLCIdentifierGUID]
        private DrasarioGUID _dlcIdentifier;
        
        [DtdSerializeField]
        private bool _isVehicleUnlocked;
        
        /// <summary>
        /// The linker attribute ties each id to the VehiclePart type, and the list starts empty.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(VehiclePart))]
        private List<UniqueId> _unlockedParts = new List<UniqueId>();
    }
}
