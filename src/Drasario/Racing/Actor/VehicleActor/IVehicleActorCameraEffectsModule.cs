/*
 * Abstract camera-effects module exposing the driving surface, drift state, collision events and a
 * turbulence factor whose computation can be switched on or off. Its module lifecycle hooks
 * default to empty bodies, so subclasses override only the ones they need.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.Physics.Dynamics;
using System;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorCameraEffectsModule : IActorModule, IDeletable
{
	public abstract DrivingSurface DrivingSurface { get; }
	public abstract bool IsDrifting { get; }
	public abstract event Action<CollisionEventArgs> CollisionEvent;
	public abstract float TurbulenceFactor { get; }
	public abstract bool EnableTurbulenceComputing { get; set; }

	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize();
	public abstract void Update();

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
