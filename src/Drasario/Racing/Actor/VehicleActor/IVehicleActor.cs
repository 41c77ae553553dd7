/*
 * Base vehicle actor that holds one reference per vehicle module. Every module property setter
 * goes through ReplaceModule, which removes the previous module from the actor and adds the new
 * one. Once a builder is assigned, its creation-complete and step-changed events are forwarded
 * through the actor's own events. The dynamics module's motion-set event is turned into
 * TransformSet. OnDestroy raises DestructionRequested once, runs the base teardown, marks the
 * actor destroyed and drops module references and most subscriber lists, while the control
 * properties split controllable actors into locally driven (AI, record or player) and remote ones.
 */
using Drasario.Game.Actor;
using Drasario.Racing.Actor;
using Drasario.Racing.Quality;
using Drasario.Racing.Catalogs;
using System;
using Drasario.Racing.Vehicle.Save;
using Drasario.Common.Quality;
using Drasario.Common;

namespace Drasario.Racing.Actor.VehicleActor
{
public abstract class IVehicleActor : IActor, IBuilderAccessor
{
	private IVehicleActorBuilder _builder;
	private bool _isDestroyed;
	/// <summary>
	/// Stays -1 until Initialize is called, so an ActorId of -1 means the actor was never given an
	/// id.
	/// </summary>
	private int _actorId = -1;
	// built with parts
	private IVehicleActorDataModule _dataModule;
	private IVehicleActorSoundsModule _soundModule;
	private IVehicleActorDynamicsModule _dynamicsModule;
	private IVehicleActorRenderingModule _renderingModule;
	private IVehicleActorQualityModule _qualityModule;
	private IVehicleActorPartsModule _partsModule;
	private IVehicleActorCustomizationModule _customizationModule;
	private IVehicleActorFxModule _fxModule;
	private IVehicleActorCameraEffectsModule _cameraEffectsModule;
	private IVehicleActorRaceModule _raceModule;
	private IVehicleActorNetworkModule _networkModule;
	// built by only one module
	private VehicleActorUIDataModule _uiDataModule;
	private VehicleRacingLineActorModule _racingLineModule;
	private VehicleInputControllerActorModule _vehicleInputControllerActorModule;

	/// <summary>
	/// Backing delegates for the public events below. Each event's add accessor removes the handler
	/// before adding it, so subscribing the same handler twice still leaves a single subscription
	/// that runs once per raise.
	/// </summary>
	private Action<IVehicleActor> _creationCompletedEvent;
	private Action<IVehicleActor> _destructionRequestedEvent;
	private Action _respawnedEvent;
	private Action _transformSetEvent;
	private Action<IBuilderAccessor> _builderAccessorCreationCompletedEvent;
	private Action<IBuilderAccessor, int> _builderCreationStepChangedEvent;

	/// <summary>
	/// Should only be used for data retrieving purpose (eg : name retrieval or localisation)
	/// </summary>
	public abstract VehicleModel VehicleModel { get;}

	public int ActorId => _actorId;
	public bool IsDestroyed => _isDestroyed;
	
#pragma warning disable CS0618
	[Obsolete(" The actor type shouldn't be used anymore. If you want to check what kind of actor it is, use VehicleActor.IsControlledByXXX methods.")]
	public abstract ActorType ActorType { get; set;}
#pragma warning restore CS0618

	/// <summary>
	/// Local control needs the actor to be controllable and driven by at least one of AI, a record
	/// or a player. For example, a controllable actor with all three false counts as remote, and a
	/// non-controllable actor is neither local nor remote.
	/// </summary>
	public bool IsControlledLocally => IsControllable && (IsControlledByAI || IsControlledByRecord || IsControlledByPlayer);
	public bool IsControlledRemotely => IsControllable && !IsControlledLocally;
	public abstract bool IsControllable { get; }
	public abstract bool IsControlledByAI { get; }
	public abstract bool IsControlledByRecord { get; }
	public abstract bool IsControlledByPlayer { get; }
	public abstract bool ForceInactive { get; set; }
	public abstract bool IsPersistent { get; }

	public IVehicleActorBuilder Builder
	{
		get => _builder;
		// Swapping the builder moves the event subscriptions, so only the currently assigned
		// builder's creation events reach this actor; assigning null just detaches the old
		// builder.
		set
		{
			if (_builder != null)
			{
				_builder.CreationCompletedEvent -= OnActorCreationComplete;
				_builder.CreationStepChangedEvent -= OnCreationStepChanged;
			}

			_builder = value;

			if (_builder != null)
			{
				_builder.CreationCompletedEvent += OnActorCreationComplete;
				_builder.CreationStepChangedEvent += OnCreationStepChanged;
			}
		}
	}
	/// <summary>
	/// Reads straight from Builder, so a builder must be assigned; with none this throws
	/// NullReferenceException.
	/// </summary>
	public int CurrentCreationStep => Builder.CurrentCreationStep;
	/// <summary>
	/// Each module setter routes through ReplaceModule, so the previous module is removed from the
	/// actor before the new value is cached and added.
	/// </summary>
	public IVehicleActorDataModule DataModule { get => _dataModule; set => ReplaceModule(ref _dataModule, value); }
	public IVehicleActorSoundsModule SoundModule { get => _soundModule; set => ReplaceModule(ref _soundModule, value); }
	public IVehicleActorDynamicsModule DynamicsModule
	{
		get => _dynamicsModule;
		// Unsubscribes from the old module before replacing it and subscribes to the new one, so
		// only the current dynamics module's motion-set notifications become TransformSet events.
		set
		{
			if (_dynamicsModule != null)
			{
				_dynamicsModule.DynamicsMotionSet -= OnDynamicsMotionSet;
			}
			ReplaceModule(ref _dynamicsModule, value);
			if (_dynamicsModule != null)
			{
				_dynamicsModule.DynamicsMotionSet += OnDynamicsMotionSet;
			}
		}
	}

	public IVehicleActorRenderingModule RenderingModule { get => _renderingModule; set => ReplaceModule(ref _renderingModule, value); }
	public IVehicleActorQualityModule QualityModule { get => _qualityModule; set => ReplaceModule(ref _qualityModule, value); }
	public IVehicleActorCustomizationModule CustomizationModule { get => _customizationModule; set => ReplaceModule(ref _customizationModule, value); }
	public IVehicleActorPartsModule PartsModule { get => _partsModule; set => ReplaceModule(ref _partsModule, value); }
	public IVehicleActorFxModule FxModule { get => _fxModule; set => ReplaceModule(ref _fxModule, value); }
	public IVehicleActorCameraEffectsModule CameraEffectsModule { get => _cameraEffectsModule; set => ReplaceModule(ref _cameraEffectsModule, value); }
	public IVehicleActorRaceModule RaceModule { get => _raceModule; set => ReplaceModule(ref _raceModule, value); }
	public IVehicleActorNetworkModule NetworkModule { get => _networkModule; set => ReplaceModule(ref _networkModule, value); }

	public VehicleActorUIDataModule UIDataModule { get => _uiDataModule; set => ReplaceModule(ref _uiDataModule, value); }
	public VehicleRacingLineActorModule RacingLineModule { get => _racingLineModule; set => ReplaceModule(ref _racingLineModule, value); }
	public VehicleInputControllerActorModule VehicleInputControllerActorModule { get => _vehicleInputControllerActorModule; set => ReplaceModule(ref _vehicleInputControllerActorModule, value); }

	public event Action<IVehicleActor> CreationCompleted { add { _creationCompletedEvent -= value; _creationCompletedEvent += value; } remove=> _creationCompletedEvent -= value; }
	public event Action Respawned { add { _respawnedEvent -= value; _respawnedEvent += value; } remove=> _respawnedEvent -= value; }
	public event Action TransformSet { add { _transformSetEvent -= value; _transformSetEvent += value; } remove => _transformSetEvent -= value; }
	public event Action<IVehicleActor> DestructionRequested { add { _destructionRequestedEvent -= value; _destructionRequestedEvent += value; } remove => _destructionRequestedEvent -= value; }
	public event Action<IBuilderAccessor> CreationCompletedEvent { add { _builderAccessorCreationCompletedEvent -= value; _builderAccessorCreationCompletedEvent += value; } remove{ _builderAccessorCreationCompletedEvent -= value; } }
	public event Action<IBuilderAccessor, int> CreationStepChangedEvent { add { _builderCreationStepChangedEvent -= value; _builderCreationStepChangedEvent += value; } remove => _builderCreationStepChangedEvent -= value; }
	
	public abstract void SetGameController(Drasario.Game.Actor.Controller.GameController gameController);
	public abstract void PostStopRaceMode();
	public abstract void SetPersistentMode();
	public abstract string GameObjectName { get; }
	public abstract UserQualityTags GetBuilderUserQualityTags();
	public abstract VehicleSaveData GetBuilderVehicleSaveData();

	public IVehicleActorRenderingModule GetActorRenderingModule()
	{
		return RenderingModule;
	}

	/// <summary>
	/// Returns null when no parts module is set or when it is not a VehicleActorPartsModule,
	/// because of the as-cast.
	/// </summary>
	public VehicleActorPartsModule GetVehicleActorPartsModule()
	{
		return PartsModule as VehicleActorPartsModule;
	}

	/// <summary>
	/// Initialize the actor
	/// </summary>
	/// <param name="actorId">a unique id that could be used as a key for some container</param>
	public void Initialize(int actorId)
	{
		_actorId = actorId;
	}

	/// <summary>
	/// DestructionRequested subscribers run first, while the modules are still set and IsDestroyed
	/// is still false. The list is then cleared so it can fire only once, followed by the base
	/// teardown, the destroyed flag and the reference clearing.
	/// </summary>
	protected override void OnDestroy()
	{
		if (_destructionRequestedEvent != null)
		{
			_destructionRequestedEvent(this);
			_destructionRequestedEvent = null;
		}

		base.OnDestroy();
		// Set after base.OnDestroy, so code running inside the base teardown still sees
		// IsDestroyed as false.
		_isDestroyed = true;

		// Fields are cleared directly rather than through the property setters, so ReplaceModule
		// and the builder event unsubscription do not run here; module getters return null
		// afterwards.
		_builder = null;
		_dataModule = null;
		_soundModule = null;
		_dynamicsModule = null;
		_renderingModule = null;
		_qualityModule = null;
		_partsModule = null;
		_customizationModule = null;
		_fxModule = null;
		_cameraEffectsModule = null;
		_raceModule = null;
		_networkModule = null;
		_uiDataModule = null;
		_racingLineModule = null;


		_creationCompletedEvent = null;
		_builderAccessorCreationCompletedEvent = null;
		_transformSetEvent = null;
		_respawnedEvent = null;
	}

	/// <summary>
	/// Forwards the builder's completion to both the typed CreationCompleted subscribers and the
	/// IBuilderAccessor subscribers, passing along the actor that the builder reported.
	/// </summary>
	private void OnActorCreationComplete(IVehicleActor actor)
	{
		if (_creationCompletedEvent != null)
		{
			_creationCompletedEvent(actor);
		}

		if(_builderAccessorCreationCompletedEvent != null)
		{
			_builderAccessorCreationCompletedEvent(actor);
		}
	}

	/// <summary>
	/// Re-raises the step change with this actor as the sender, not the actor argument that the
	/// builder passed.
	/// </summary>
	private void OnCreationStepChanged(IVehicleActor actor, int step)
	{
		_builderCreationStepChangedEvent?.Invoke(this, step);
	}

	/// <summary>
	/// Subscribed to the dynamics module's DynamicsMotionSet by the DynamicsModule setter; it turns
	/// that notification into TransformSet.
	/// </summary>
	protected void OnDynamicsMotionSet()
	{
		FireTransformSetEvent();
	}

	protected void FireTransformSetEvent()
	{
		if (_transformSetEvent != null)
		{
			_transformSetEvent();
		}
	}

	protected void FireRespawnEvent()
	{
		if (_respawnedEvent != null)
		{
			_respawnedEvent();
		}
	}

	/// <summary>
	/// Removes the cached module only when one exists, then stores and adds the new value even when
	/// it is null. Assigning the same instance again removes it and re-adds it.
	/// </summary>
	protected void ReplaceModule<T>(ref T cachedModule, T newValue) where T : IActorModule
	{
		if (cachedModule != null)
		{
			RemoveModule(cachedModule);
		}

		cachedModule = newValue;
		AddModule(cachedModule);
	}
}

}
