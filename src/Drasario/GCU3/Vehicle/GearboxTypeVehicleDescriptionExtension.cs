/*
 * A VehicleDescription extension that stores a single serialized GearBoxType, read through
 * GearBoxType; when unset it holds the enum's default value.
 */
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.Vehicle;

namespace Drasario.GCU3.Vehicle
{
    public sealed class GearboxTypeVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        #region PUBLIC PROPERTIES
        public GearBoxType GearBoxType => _gearBoxType;
        #endregion
        #region DTDSERIALIZEFIELD
        [DtdSerializeField] private GearBoxType _gearBoxType;
        #endregion
    }
}
