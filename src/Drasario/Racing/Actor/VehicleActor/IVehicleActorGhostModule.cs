/*
 * Abstract ghost module that keeps a Ghostitude value, which starts at 1 and is set back to 1 by
 * Reset. Subclasses change it through the protected setter, and UpdateGhostitude is their abstract
 * update entry point.
 */
using Drasario.Common;
using Drasario.Game.Actor;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorGhostModule : IActorModule, IDeletable
{
	private float _ghostitude = 1.0f;

	public float Ghostitude
	{
		get
		{
			return _ghostitude;
		}
		protected set
		{
			_ghostitude = value;
		}
	}

	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize();
	public abstract void UpdateGhostitude();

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

	public virtual void Reset()
	{
		_ghostitude = 1;
	}
}

}
