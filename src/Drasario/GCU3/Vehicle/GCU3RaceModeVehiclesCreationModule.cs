/*
 * Creates race-mode vehicles for GCU3. Every vehicle's build parameters carry the one
 * GCU3VehicleActorAdditionalSettings given to the constructor. Actors are requested through
 * GCU3VehicleActorBuildRequest, so GCU3VehicleActorBuilder is the builder used.
 */
using Drasario.GCU3.Actor;
using Drasario.GCU3.Actor.VehicleActor;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Racing.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
	public sealed class GCU3RaceModeVehiclesCreationModule : RaceModeVehiclesCreationModule
	{
		private GCU3VehicleActorAdditionalSettings _actorAdditionalSettings;

		public GCU3RaceModeVehiclesCreationModule(IGameMode gameMode, GCU3VehicleActorAdditionalSettings actorAdditionalSettings) : base(gameMode)
		{
			_actorAdditionalSettings = actorAdditionalSettings;
		}

		public override void Delete()
		{
			// Only drops this reference before the base cleanup; the settings asset itself is not
			// destroyed here.
			_actorAdditionalSettings = null;
			base.Delete();
		}

		protected override VehicleActorBuildParameters CreateVehicleBuildParametersData(GameObject actorPrefab, IRacerData racerData, IRaceModeVehiclesCreationModule.VehicleCreationGlobalSettings vehicleCreationGlobalSettings, object additionalData)
		{
			VehicleActorBuildParameters parameters = base.CreateVehicleBuildParametersData(actorPrefab, racerData, vehicleCreationGlobalSettings, additionalData);
			// Every vehicle gets the constructor's settings as its additional data, even when they
			// are null, in which case GCU3VehicleActorBuilder skips its pilot, camera and
			// back-on-track modules.
			parameters.SetAdditionalData(_actorAdditionalSettings);
			return parameters;
		}

		protected override IAsyncOperation CreateActorAsyncOperation(VehicleActorBuildParameters actorBuildParameters)
		{
			// The generic argument picks the request type whose CreateVehicleActorBuilder returns
			// a GCU3VehicleActorBuilder.
			return VehicleActorCreationModule.CreateActorAsyncOperation<GCU3VehicleActorBuildRequest>(actorBuildParameters, false);
		}
	}
}
