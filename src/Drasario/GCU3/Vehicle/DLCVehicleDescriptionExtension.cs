/*
 * Attaches to a VehicleDescription a serialized list of DLCVehicleUnlockDescription entries, which
 * starts empty rather than null.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.StoreContent;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DLCVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        
        /// <summary>
        /// Returns the stored list itself, so changes made through it alter the serialized data.
        /// </summary>
        public List<DLCVehicleUnlockDescription> DlcVehicleUnlockDescriptions => _dlcVehicleUnlockDescriptions;
              
        [DtdSerializeField]
        private List<DLCVehicleUnlockDescription> _dlcVehicleUnlockDescriptions = new List<DLCVehicleUnlockDescription>();
    }
}
