/*
 * A VehicleDescription extension that stores one serialized VehicleType, read through VehicleType
 * and initialized to RacerCar.
 */
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using Drasario.Vehicle;

namespace Drasario.GCU3.Vehicle
{
    public sealed class TypeVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        #region PUBLIC PROPERTIES
        public VehicleType VehicleType => _vehicleType;
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField] private VehicleType _vehicleType = VehicleType.RacerCar;
        #endregion
    }
}
