/*
 * Abstract base for the data a vehicle actor is built from: it exposes vehicle save data and
 * supports deletion and cloning.
 */
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
	public abstract class IVehicleActorBuildParameters : IDeletable
	{
		#region Abstract methods
		public abstract void Delete();
		public abstract IVehicleActorBuildParameters Clone();
		#endregion

		#region Abstract properties
		public abstract VehicleSaveData VehicleSaveData { get; }
		#endregion
	}
}
