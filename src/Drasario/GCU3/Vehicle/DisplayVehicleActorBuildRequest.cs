/*
 * Build request whose factory hook creates a DisplayVehicleActorBuilder, passing this request and
 * the calling parent factory.
 */
using Drasario.Core;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.GCU3.Game.Save;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Vehicle
{
    public sealed class DisplayVehicleActorBuildRequest : VehicleActorBuildRequest
    {
        public override IVehicleActorBuilder CreateVehicleActorBuilder(IVehicleActorFactory parentFactory)
            => new DisplayVehicleActorBuilder(this, parentFactory);
    }
}
