/*
 * Extension on a vehicle description carrying the addressable reference of its dashboard prefab;
 * VehicleActorDashboardModule loads nothing while it stays at the default reference.
 */
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DashboardVehicleDescriptionExtension : IDescriptionExtension<VehicleDescription>
    {
        [DtdSerializeField]
        private AddressableReference _dashboardAddressableRef = AddressableReference.Default;

        public AddressableReference DashboardAddressableRef => _dashboardAddressableRef;
    }
}
