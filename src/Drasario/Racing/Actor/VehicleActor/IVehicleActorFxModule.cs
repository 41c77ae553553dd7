/*
 * Abstract visual-effects module with an initialize, activate, deactivate and delete lifecycle,
 * plus UpdateFx and ClearFx for subclasses to implement. Its module hooks default to empty bodies.
 */
using Drasario.Common;
using Drasario.Game.Actor;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorFxModule : IActorModule, IDeletable
{
	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize();
	public abstract void UpdateFx();
	public abstract void ClearFx();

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
