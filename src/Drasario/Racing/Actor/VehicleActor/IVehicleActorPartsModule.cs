/*
 * Abstract parts module that can be initialized from vehicle save data, returning a bool, and
 * exposes the vehicle's parts keyed by their part type description. Its module hooks default to
 * no-ops.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorPartsModule : IActorModule, IDeletable
{
	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract bool TryInitializeFromSaveData(VehicleSaveData vehicleSaveData);

	public abstract Dictionary<VehiclePartTypeDescription, VehicleActorPart> PartsByType { get; }

	public virtual void OnModuleAdded(IActorModule addedModule)
	{
	}

	public virtual void OnModuleRemoved(IActorModule removedModule)
	{
	}

	public virtual void OnModuleAttached()
	{
	}

	public virtual void OnModuleDetached()
	{
	}
}

}
