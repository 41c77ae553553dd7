/*
 * Makes the vehicle actor factory build with GCU3VehicleActorBuilder, passing this request and the
 * factory along.
 */
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Vehicle
{
	public sealed class GCU3VehicleActorBuildRequest : VehicleActorBuildRequest
	{
		public override IVehicleActorBuilder CreateVehicleActorBuilder(IVehicleActorFactory parentFactory)
		{
			return new GCU3VehicleActorBuilder(this, parentFactory);
		}
	}
}
