/*
 * Abstract data module that caches the vehicle's velocity, that velocity's magnitude and a speed
 * value, and exposes them as read-only properties. Only subclasses can change these values,
 * through the protected setters.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Game.Actor;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorDataModule : IActorModule, IDeletable
{
	private Vector3 _velocity = Vector3.zero;
	private float _velocityMagnitude;
	private Speed _currentSpeed = Speed.FromMs(0);

	public abstract void Delete();
	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize();
	public abstract void UpdateData();

	public Vector3 Velocity => _velocity;
	public float VelocityMagnitude => _velocityMagnitude;
	public Speed Speed => _currentSpeed;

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

	/// <summary>
	/// Stores the magnitude alongside the vector so readers never recompute it; for example, a
	/// velocity of (3, 4, 0) caches 5.
	/// </summary>
	protected void SetVelocity(Vector3 velocity)
	{
		_velocity = velocity;
		_velocityMagnitude = _velocity.magnitude;
	}

	/// <summary>
	/// Speed is set separately from Velocity, from one longitudinal value in m/s, so it need not
	/// match VelocityMagnitude.
	/// </summary>
	protected void SetSpeedFromLongitudinalVelocity(float longitudinalVelocity)
	{
		_currentSpeed = Speed.FromMs(longitudinalVelocity);
	}
}

}
