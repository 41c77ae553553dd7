/*
 * Abstract factory contract for vehicle actors. Build requests are created or added, looked up by
 * id, and can have their resources preloaded. They are then built asynchronously, either one by id
 * or all requested ones together. Built actors can be deactivated and kept available. An available
 * deactivated actor can be taken back into use instead of building a new one.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	public abstract class IVehicleActorFactory : IActorFactory
	{
		#region Properties
		public abstract int VehicleActorsCount { get; }
		public abstract int AvailableDeactivatedVehicleActorsCount { get; }
		#endregion

		#region Abstract methods
		/// <summary>
		/// requestsInitialCapacity is the starting capacity for build request storage and defaults
		/// to 16.
		/// </summary>
		public abstract void Initialize(int requestsInitialCapacity = 16);
		/// <summary>
		/// The new() constraint lets an implementation construct the concrete request type itself
		/// before initializing it with these parameters and the optional policy.
		/// </summary>
		public abstract T CreateBuildRequest<T>(IVehicleActorBuildParameters buildParameters, IVehicleActorReusabilityPolicy reusabilityPolicy = null) where T : IVehicleActorBuildRequest, new();
		public abstract bool TryAddBuildRequest(IVehicleActorBuildRequest buildRequest);
		public abstract IAsyncOperation CreateActorAsyncOperation(int buildRequestId);
		public abstract IAsyncOperation CreateAllRequestedForBuildActorsAsyncOperation();
		public abstract IVehicleActorBuildRequest GetBuildRequest(int buildRequestId);
		public abstract void PreloadRequestedForBuildActorResources(int buildRequestId);
		public abstract void PreloadAllRequestedForBuildActorsResources();
		public abstract void PreloadNotBuildableActorResources(int buildRequestId);
		public abstract void PreloadAllNotBuildableActorResources();
		public abstract void DeactivateVehicleActor(IVehicleActor actor);
		public abstract IVehicleActor GetAvailableVehicleActorByIndex(int actorIndex);
		public abstract bool UseAvailableDeactivatedVehicleActor(IVehicleActor actor);
		public abstract IVehicleActor GetVehicleActor(int actorId);
		public abstract IVehicleActor GetVehicleActorByIndex(int actorIndex);
		protected abstract int GetFreeBuildRequestId();
		public abstract bool TryAddPreloadingBuildRequest(IVehicleActorBuildRequest buildRequest);
		#endregion
	}
}
