/*
 * Abstract customization module with activation, deactivation and deletion, plus
 * TryInitializeFromSaveData, which takes vehicle save data and returns a bool. Its module hooks
 * default to no-ops.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Racing.Vehicle.Save;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorCustomizationModule : IActorModule, IDeletable
{
	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract bool TryInitializeFromSaveData(VehicleSaveData vehicleSaveData);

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
