/*
 * Abstract dynamics module that wraps a Dynamics instance and exposes its hero flag, motion lock,
 * simulation mode, distance and traction control through pass-through properties. Subclasses
 * supply positioning, pause and back-on-track behaviour, and route collision, aero, axle, engine
 * and gearbox notifications to handlers added through paired Register and Unregister methods.
 * IVehicleActor listens to the DynamicsMotionSet event, which subclasses raise with
 * FireDynamicsMotionSetEvent, to raise its own TransformSet. Delete drops both the Dynamics
 * reference and the motion-set subscribers.
 */
using Drasario.Game.Actor;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Catalogs;
using Drasario.TrackNetwork;
using System;
using System.Collections;
using UnityEngine;
using Drasario.Vehicle;
using Drasario.Common;
using Dynamics = Drasario.Vehicle.Dynamics;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActorDynamicsModule : IActorModule, IDeletable
{
	/// <summary>
	/// Null until a subclass assigns it through the protected setter, and null again after Delete;
	/// HasDynamics reports which state applies.
	/// </summary>
	private Dynamics _dynamics;
	private bool _isAutomatic = false;

	private Action _dynamicsMotionSetEvent;

	public abstract VehiclePhysicsDescription.DynamicsMode DynamicsMode { get; }

	public bool IsAutomatic { get => _isAutomatic; set => _isAutomatic = value; }
	public bool HasDynamics => _dynamics != null;
	public Dynamics Dynamics { get => _dynamics; protected set => _dynamics = value; }

	/// <summary>
	/// These pass-throughs dereference the Dynamics instance directly, so HasDynamics must be true
	/// or they throw NullReferenceException.
	/// </summary>
	public bool IsHero => _dynamics.IsHero;
	/// <summary>
	/// Setting true adds this module as a motion-lock holder on Dynamics and setting false removes
	/// it. The getter returns whatever Dynamics reports rather than a flag kept here.
	/// </summary>
	public bool IsMotionLocked { get => _dynamics.IsMotionLocked; set { if (value) _dynamics.AddMotionLocked(this); else _dynamics.RemoveMotionLocked(this); } }
	public DynamicsSimulationMode SimulationMode { get => _dynamics.SimulationMode; set => _dynamics.SimulationMode = value; }
	public float Distance => _dynamics.Distance;

	/// <summary>
	/// Write-only: the ratio is pushed straight into Dynamics and cannot be read back from this
	/// module.
	/// </summary>
	public float TractionControlRatio
	{
		set
		{
			_dynamics.TractionControlRatio = value;
		}
	}

	public abstract void Deactivate();
	public abstract void Activate();
	public abstract void Initialize();
	public abstract IEnumerator InitializeDynamicsComponentCoroutine(IVehicleActor actor, object parameters);
	public abstract void Reset();
	public abstract void FitCollidersToRenderers(IVehicleActor vehicleActor);

	public virtual void Delete()
	{
		_dynamics = null;
		_dynamicsMotionSetEvent = null;
	}

	/// <summary>
	/// Remove-then-add means subscribing the same handler twice leaves one subscription, so each
	/// raise calls it once.
	/// </summary>
	public event Action DynamicsMotionSet { add{  _dynamicsMotionSetEvent -= value; _dynamicsMotionSetEvent += value; }  remove => _dynamicsMotionSetEvent -= value; }

	/// <summary>
	/// Convenience overload that takes the position and rotation from the Transform and passes the
	/// other arguments through unchanged.
	/// </summary>
	public void SetTransformWithVelocity(Transform transform, bool initializeTransform, bool frontPosition = false, float initialLongitudinalVelocity = 0)
	{
		SetTransformWithVelocity(transform.position, transform.rotation, initializeTransform, frontPosition, initialLongitudinalVelocity);
	}

	public abstract void SetGameController(Drasario.Game.Actor.Controller.GameController gameController);
	public abstract void UpdateVisibilityData(ref bool isVisible);

	public abstract void SetTransformWithVelocity(Vector3 position, Quaternion rotation, bool initializeTransform, bool frontPosition = false, float initialLongitudinalVelocity = 0);
	public abstract bool TryPauseSimulation(bool pause);
	public abstract bool TryBackOnTrack(float initialLongitudinalVelocity);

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

	public abstract void HandleCollisionValidationEvent(object sender, TrackMaterialData materialData, Collision collision, out bool isCollisionValid);

	/// <summary>
	/// Each Register and Unregister pair lets outside code receive one kind of dynamics
	/// notification; the matching protected Handle method is the subclass's handler for that kind.
	/// </summary>
	public abstract void RegisterToCollisionEvent(Action<CollisionEventArgs> collisionEventHandler);
	protected abstract void HandleDynamicsCollisionEvent(CollisionEventArgs collisionEventArgs);
	public abstract void UnregisterToCollisionEvent(Action<CollisionEventArgs> collisionEventHandler);

	public abstract void RegisterToAeroEvent(Action<AeroEventArgs> aeroEventHandler);
	protected abstract void HandleDynamicsAeroEvent(AeroEventArgs aeroEventHandler);
	public abstract void UnregisterToAeroEvent(Action<AeroEventArgs> aeroEventHandler);

	public abstract void RegisterToAxleEvent(Action<AxleEventArgs> axleEventHandler);
	protected abstract void HandleDynamicsAxleEvent(AxleEventArgs axleEventHandler);
	public abstract void UnregisterToAxleEvent(Action<AxleEventArgs> axleEventHandler);

	public abstract void RegisterToEngineEvent(Action<EngineEventArgs> engineEventHandler);
	protected abstract void HandleDynamicsEngineEvent(EngineEventArgs engineEventHandler);
	public abstract void UnregisterToEngineEvent(Action<EngineEventArgs> engineEventHandler);

	public abstract void RegisterToGearBoxEvent(Action<GearBoxEventArgs> gearBoxEventHandler);
	protected abstract void HandleDynamicsGearBoxEvent(GearBoxEventArgs gearBoxEventHandler);
	public abstract void UnregisterToGearBoxEvent(Action<GearBoxEventArgs> gearBoxEventHandler);

	/// <summary>
	/// Raised by subclasses; the subscription made in IVehicleActor's DynamicsModule setter turns
	/// it into that actor's TransformSet event.
	/// </summary>
	protected void FireDynamicsMotionSetEvent()
	{
		if (_dynamicsMotionSetEvent != null)
		{
			_dynamicsMotionSetEvent();
		}
	}

	/// <summary>
	/// Nested base class for dynamics initialization settings; subclasses supply Clone and Delete.
	/// </summary>
	public abstract class IDynamicsInitializationParameters : IDeletable
	{
		public abstract void Delete();
		public abstract IDynamicsInitializationParameters Clone();
	}
}

}
