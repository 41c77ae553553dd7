/*
 * A VehicleDescription extension holding one serialized addressable reference, exposed as
 * CoverAddressableRef and initialized to AddressableReference.Default.
 */
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Vehicle
{
    public sealed class CoverVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        #region PUBLIC PROPERTIES
        public AddressableReference CoverAddressableRef => _coverAddressableRef;
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField]
        private AddressableReference _coverAddressableRef = AddressableReference.Default;
        #endregion
    }
}
