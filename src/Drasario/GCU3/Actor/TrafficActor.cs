/*
 * Holds a traffic vehicle's modules, save data and catalog model, and exposes them through the
 * rendering, builder and dynamics accessor interfaces. Setup runs in stages: PreloadInitialize
 * resolves the model from save data and seeds parts, customization and preload modules;
 * Initialize(actorId, type) records identity; and Initialize(buildParameters) starts the remaining
 * modules, marks the actor initialized and raises InitializationCompleted. Every module property
 * assignment goes through ReplaceModule, which keeps the preload and initialization lists
 * maintained by AddModule and RemoveModule in step. Builder events are relayed to this class's own
 * subscribers, and per-frame data and effects work waits for initialization.
 */
using UnityEngine;
using System;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Game.Actor;
using Drasario.GCU3.Traffic;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Save;
using Unity.Collections;
using Unity.Transforms;
using Drasario.Racing.Catalogs;
using System.Collections.Generic;
using Drasario.Racing.Race;
using Drasario.Racing.Vehicle;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Unity.Entities;

namespace Drasario.GCU3.Actor
{
	[UseVisualElements]
	public sealed class TrafficActor : IActor, IPausable, IRenderingAccessor, IBuilderAccessor, IDynamicsAccessor
	{
		private TrafficActorBuilder _builder;
		/// <summary>
		/// Set only at the end of Initialize(buildParameters); Update skips data and effects work
		/// until then.
		/// </summary>
		private bool _isInitialized;
		private VehicleSaveData _saveData;
		private VehicleModel _vehicleModel;
		private bool _forceInactive;

		[Tooltip("Additional QualityTags that can help determine which Quality has to be used")]
		[SerializeField] private UserQualityTags _userQualityTags = new UserQualityTags();

		#region Fields

		/// <summary>
		/// To access elements in the catalog we need to manage multiple VehicleActors . Each defined by an int id
		/// </summary>
		private int _actorId = -1;
		/// <summary>
		/// Last valid LaneIndex, -1 if none.
		/// </summary>
		private int _laneIndex = -1;

		#endregion

		#region Modules


		/// <summary>
		/// Filled by AddModule with modules that implement the matching interface and created on
		/// first need, so it stays null while none has been added; that is why PreloadInitialize
		/// checks it for null.
		/// </summary>
		private List<IPreloadInitializationActorModule> _modulesToPreloadInitialize;
		/// <summary>
		/// Same lazy pattern as the preload list, for the modules that Initialize(buildParameters)
		/// starts.
		/// </summary>
		private List<IInitializationActorModule> _modulesToInitialize;
		/// <summary>
		/// Built on the first call to GetVehicleActorPartAggregator and reused after that.
		/// </summary>
		private VehicleActorPartAggregator _vehicleActorPartAggregator;
		private TrafficCarType _trafficCarType;
		private bool _isPersistent = false;

		private IVehicleActorCharacteristicsModule _characteristicsModule;
		private IVehicleActorPartsModule _partsModule;
		private IVehicleActorCustomizationModule _customizationModule;
		private IVehicleActorSoundsModule _soundModule;
		private IVehicleActorRaceModule _raceModule;
		private IVehicleActorFxModule _fxModule;
		private IVehicleActorDataModule _dataModule;
		private TrafficActorDynamicsModule _trafficDynamicsModule;
		private TrafficActorWheelsModule _trafficWheelsModule;
		private IVehicleActorRenderingModule _renderingModule;
		private IVehicleActorQualityModule _qualityModule;
		private VehicleRacingLineActorModule _racingLineModule;
		private TeleportDynamicsActorModule _teleportDynamicsActorModule;

		public bool IsInitialized => _isInitialized;
		public int ActorId => _actorId;
		public VehicleSaveData SaveData => _saveData;
		public VehicleModel VehicleModel => _vehicleModel;

		public TrafficActorBuilder Builder
		{
			get => _builder;

			// Moves the creation and step handlers from the old builder to the new one. A replaced
			// builder no longer reaches this actor, and assigning the same builder again doesn't
			// subscribe twice.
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

		public UserQualityTags UserQualityTags => _userQualityTags;

		/// <summary>
		/// These read through Builder or TrafficDynamicsModule, so the builder or the dynamics
		/// module and its TrafficDynamics must already be set.
		/// </summary>
		public int CurrentCreationStep => Builder.CurrentCreationStep;
		public bool HasDynamics => TrafficDynamicsModule.HasDynamics;
		public string GameObjectName => _builder.GameObjectName;
		public int LaneIndex { get => _laneIndex; set => _laneIndex = value; }
		public Unity.Entities.Entity EntityECS => TrafficDynamicsModule.TrafficDynamics.EntityECS;
		public IActor Actor => this;
		public TrafficCarType TrafficCarType => _trafficCarType;

		/// <summary>
		/// Each module setter below replaces the cached module through ReplaceModule, which
		/// unregisters the previous one before registering the new one.
		/// </summary>
		public IVehicleActorDataModule DataModule
		{
			get => _dataModule;
			set => ReplaceModule(ref _dataModule, value);
		}

		public IVehicleActorPartsModule PartsModule
		{
			get => _partsModule;
			set => ReplaceModule(ref _partsModule, value);
		}

		public IVehicleActorCustomizationModule CustomizationModule
		{
			get => _customizationModule;
			set => ReplaceModule(ref _customizationModule, value);
		}

		public IVehicleActorRaceModule RaceModule
		{
			get => _raceModule;
			set => ReplaceModule(ref _raceModule, value);
		}

		public IVehicleActorFxModule FxModule
		{
			get => _fxModule;
			set => ReplaceModule(ref _fxModule, value);
		}

		public IVehicleActorCharacteristicsModule CharacteristicsModule
		{
			get => _characteristicsModule;
			set => ReplaceModule(ref _characteristicsModule, value);
		}

		public TrafficActorDynamicsModule TrafficDynamicsModule
		{
			get => _trafficDynamicsModule;
			set => ReplaceModule(ref _trafficDynamicsModule, value);
		}

		public TrafficActorWheelsModule TrafficWheelsModule
		{
			get => _trafficWheelsModule;
			set => ReplaceModule(ref _trafficWheelsModule, value);
		}

		public IVehicleActorRenderingModule RenderingModule
		{
			get => _renderingModule;
			set => ReplaceModule(ref _renderingModule, value);
		}

		public IVehicleActorQualityModule QualityModule
		{
			get => _qualityModule;
			set => ReplaceModule(ref _qualityModule, value);
		}

		public VehicleRacingLineActorModule RacingLineModule
		{
			get => _racingLineModule;
			set => ReplaceModule(ref _racingLineModule, value);
		}

		public TeleportDynamicsActorModule TeleportDynamicsActorModule
		{
			get => _teleportDynamicsActorModule;
			set => ReplaceModule(ref _teleportDynamicsActorModule, value);
		}

		#endregion

		#region Events

		/// <summary>
		/// Private backing delegates for the custom events below, so that each add can remove a
		/// handler before adding it.
		/// </summary>
		private Action _initializationCompletedEvent;
		private Action<TrafficActor> _creationCompletedEvent;
		private Action<TrafficActor> _destructionRequestedEvent;
		private Action<IBuilderAccessor> _builderAccessorCreationCompletedEvent; //this one is for AbstractVehicleActor only
		private Action<IBuilderAccessor, int> _builderAccessorCreationStepChangedEvent; //this one is for AbstractVehicleActor only

		public event Action InitializationCompleted
		{
			add
			{
				// Removing before adding keeps a handler that is subscribed twice to a single call
				// per raise; every event here uses this pattern.
				_initializationCompletedEvent -= value;
				_initializationCompletedEvent += value;
			}
			remove => _initializationCompletedEvent -= value;
		}

		public event Action<TrafficActor> CreationCompleted
		{
			add
			{
				_creationCompletedEvent -= value;
				_creationCompletedEvent += value;
			}
			remove => _creationCompletedEvent -= value;
		}

		public event Action<TrafficActor> DestructionRequested
		{
			add
			{
				_destructionRequestedEvent -= value;
				_destructionRequestedEvent += value;
			}
			remove => _destructionRequestedEvent -= value;
		}

		public event Action<IBuilderAccessor> CreationCompletedEvent
		{
			add
			{
				_builderAccessorCreationCompletedEvent -= value;
				_builderAccessorCreationCompletedEvent += value;
			}
			remove => _builderAccessorCreationCompletedEvent -= value;
		}

		public event Action<IBuilderAccessor, int> CreationStepChangedEvent
		{
			add
			{
				_builderAccessorCreationStepChangedEvent -= value;
				_builderAccessorCreationStepChangedEvent += value;
			}
			remove => _builderAccessorCreationStepChangedEvent -= value;
		}

		#endregion

		#region Built-in

		protected override void Start()
		{
			base.Start();
			// Paired with the unregister in OnDestroy.
			PauseManager.Instance.RegisterPausable(this);
		}

		protected override void Update()
		{
			base.Update();

			// Data and effects updates are skipped until Initialize(buildParameters) has started
			// the modules.
			if (!_isInitialized)
			{
				return;
			}

			DataModule?.UpdateData();
			FxModule?.UpdateFx();
		}

		protected override void LateUpdate()
		{
			base.LateUpdate();

			// Teleport late updates don't wait for initialization, unlike the work in Update.
			if (TeleportDynamicsActorModule != null)
			{
				TeleportDynamicsActorModule.LateUpdate();
			}
		}

		protected override void OnDestroy()
		{
			// Raises DestructionRequested before base teardown and then drops all handlers, so a
			// second OnDestroy raises nothing.
			if (_destructionRequestedEvent != null)
			{
				_destructionRequestedEvent(this);
				_destructionRequestedEvent = null;
			}

			base.OnDestroy();

			// Calls Instance only when a pause manager exists.
			if (PauseManager.HasInstance)
			{
				PauseManager.Instance.UnregisterPausable(this);
			}
		}

		#endregion

		#region IRenderingAccessor

		public VehicleModel GetVehicleModel() => _vehicleModel;

		public IVehicleActorRenderingModule GetActorRenderingModule()
		{
			return RenderingModule;
		}

		public ActorMergeDomain GetActorMergeDomain()
		{
			// Traffic actors report no merge domain: this always returns the type's default value.
			return default(ActorMergeDomain);
		}

		public IVehicleActorExternalMerger GetVehicleActorExternalMerger()
		{
			return GetComponent<IVehicleActorExternalMerger>();
		}

		public VehicleActorCustomizationModule GetVehicleActorCustomizationModule()
		{
			return CustomizationModule as VehicleActorCustomizationModule;
		}

		public VehicleActorPartAggregator GetVehicleActorPartAggregator()
		{
			// Created once and then cached.
			if (_vehicleActorPartAggregator == null)
			{
				_vehicleActorPartAggregator = new VehicleActorPartAggregator(this);
			}

			return _vehicleActorPartAggregator;
		}

		public Transform GetTransform()
		{
			return transform;
		}

		public Transform GetBundleRoot()
		{
			return Builder.BundleRoot;
		}

		public IVehicleActorQualityModule GetVehicleActorQualityModule()
		{
			return QualityModule;
		}

		public VehicleActorPartsModule GetVehicleActorPartsModule()
		{
			return PartsModule as VehicleActorPartsModule;
		}

		public VehicleActorResourcesModule GetVehicleActorResourcesModule()
		{
			// The Try result is discarded, so the caller gets whatever value the out parameter
			// holds.
			TryGetFirstModule(out VehicleActorResourcesModule resources);
			return resources;
		}

		public Transform GetBuilderHierarchyTransform() => Builder.HierarchyObject.transform;

		public bool GetIsHierarchyCreated() => Builder.IsHierarchyCreated;

		public LODGroup GetLODGroup()
		{
			return GetComponent<LODGroup>();
		}

		public LODGroup[] GetLODGroupsInChildren(bool includeInactive)
		{
			return GetComponentsInChildren<LODGroup>(includeInactive);
		}

		public GameObject GetHierarchyObject()
		{
			return GetVehicleActorResourcesModule().HierarchyResourcesHandler.HierarchyObject;
		}
		public UserQualityTags GetUserQualityTags() => _userQualityTags;

		public VehicleSaveData GetVehicleSaveData() => _saveData;
		
		/// <summary>
		/// Unlike GetUserQualityTags and GetVehicleSaveData, these two read from the builder's
		/// prefab and build request rather than from this instance's fields.
		/// </summary>
		public UserQualityTags GetBuilderUserQualityTags() => _builder.TrafficActorPrefab.UserQualityTags;

		public VehicleSaveData GetBuilderVehicleSaveData() => _builder.BuildRequest.BuildParameters.VehicleSaveData;

		#endregion

		#region IDynamicsAccessor

		public float GetBrakingPedalPosition()
		{
			return TrafficDynamicsModule.TrafficDynamics.GetBrakingPedalPosition();
		}

		public float GetSteeringControlPosition()
		{
			return TrafficDynamicsModule.TrafficDynamics.GetSteeringPosition();
		}

		public float GetLongitudinalVelocityInKmph()
		{
			return TrafficDynamicsModule.TrafficDynamics.GetLongitudinalVelocityInKmph(true);
		}

		public Vector3 GetVelocity()
		{
			return TrafficDynamicsModule.TrafficDynamics.GetVelocity(true);
		}

		public Vector3 GetAngularVelocity()
		{
			return TrafficDynamicsModule.TrafficDynamics.GetAngularVelocity(true);
		}

		#endregion

		#region IPausable

		public void OnGamePaused()
		{
		}

		public void OnGameResumed()
		{
		}

		#endregion

		#region Initialization

		/// <summary>
		/// Called from VehicleActorFactory when a vehicle is created, right before the instantiation of the
		/// vehicle prefab and the construction of the actor. Driven by _vehiclesToPreloadInitialize on VehicleActorFactory.
		/// </summary>
		public bool PreloadInitialize(VehicleSaveData vehicleSaveData)
		{
			// _saveData keeps the passed value even when this returns false. _vehicleModel is
			// cleared, so a null save data leaves no model from an earlier call.
			_saveData = vehicleSaveData;
			_vehicleModel = null;

			if (_saveData == null)
			{
				return false;
			}

			// Checks run in this order: model, then parts, then customization. The first failure
			// returns false before any preload module runs.
			if (!TryLoadVehicleModel(vehicleSaveData))
			{
				return false;
			}
			// A missing parts or customization module is skipped rather than treated as a failure.
			if (PartsModule != null && !PartsModule.TryInitializeFromSaveData(_saveData))
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().ToString(), "Could not initialize parts from SaveData");
				return false;
			}

			if (CustomizationModule != null && !CustomizationModule.TryInitializeFromSaveData(_saveData))
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().ToString(), "Could not initialize customization from SaveData");
				return false;
			}
			
			if (_modulesToPreloadInitialize != null)
			{
				foreach (var module in _modulesToPreloadInitialize)
				{
					module.PreloadInitialize();
				}
			}

			return true;
		}

		/// <summary>
		/// Triggered by VehicleActorBuilder after the vehicle prefab is instantiated
		/// </summary>
		public void Initialize(int actorId, TrafficCarType trafficCarType)
		{
			_actorId = actorId;
			_trafficCarType = trafficCarType;
		}

		/// <summary>
		/// Configuration that doesn't require prefab data :
		///  - Refs for catalog and static data
		///  - Instantiate components for each Module that has data on vehicle
		/// </summary>
		public void Initialize(TrafficActorBuildParameters buildParameters)
		{
			// The nickname is applied only when a UI data module is registered.
			if (TryGetFirstModule(out VehicleActorUIDataModule uiDataModule))
			{
				uiDataModule.Nickname = buildParameters.Name;
			}

			if (RaceModule != null)
			{
				// Reset clears _forceInactive whenever the race module reports a restart.
				RaceModule.RaceRestartedEvent += Reset;
				RaceModule.Initialize();
			}
			if (FxModule != null)
			{
				FxModule.Initialize();
			}
			if (DataModule != null)
			{
				DataModule.Initialize();
			}

			// The switch event lives on the concrete parts type, so the interface is narrowed
			// first; other implementations get no handler.
			if (PartsModule is VehicleActorPartsModule formattedPartsModule)
			{
				formattedPartsModule.PartsSwitchedEvent += OnPartsSwitched;
			}

			if (_modulesToInitialize != null)
			{
				foreach (var initModule in _modulesToInitialize)
				{
					initModule.Initialize();
				}
			}
			
			// The flag is set before the event is raised, so handlers already see IsInitialized as
			// true.
			_isInitialized = true;
			
			_initializationCompletedEvent?.Invoke();
		}

		#endregion

		#region Modules

		public override void AddModule(IActorModule newModule)
		{
			// A module that implements both interfaces lands in both lists. A null module matches
			// neither pattern and is not listed.
			base.AddModule(newModule);
			
			// Register modules implementing IPreloadInitializationActorModule
			if (newModule is IPreloadInitializationActorModule preloadInitModule)
			{
				if (_modulesToPreloadInitialize == null)
				{
					_modulesToPreloadInitialize = new List<IPreloadInitializationActorModule>(1);
				}
				_modulesToPreloadInitialize.Add(preloadInitModule);
			}
			
			if(newModule is IInitializationActorModule initModule)
			{
				if (_modulesToInitialize == null)
					_modulesToInitialize = new List<IInitializationActorModule>(1);
				_modulesToInitialize.Add(initModule);
			}
		}

		public override void RemoveModule(IActorModule removedModule)
		{
			// Unregister modules implementing IPreloadInitializationActorModule
			if (removedModule is IPreloadInitializationActorModule preloadInitModule)
			{
				_modulesToPreloadInitialize.Remove(preloadInitModule);
			}
			if(removedModule is IInitializationActorModule initModule)
			{
				_modulesToInitialize.Remove(initModule);
			}
			base.RemoveModule(removedModule);
		}

		#endregion
		
		private void OnPartsSwitched(List<VehiclePart> partDescriptions, bool applyToSave)
		{
			// Example: for three parts where only the second type has dynamic influences, the loop
			// sets the flag at i = 1 and stops, triggering one recompute.
			int count = partDescriptions.Count;
			bool refreshTelemetry = false;

			for (int i = 0; i < count; i++)
			{
				if (partDescriptions[i].PartCollection.PartTypeDescription.HasDynamicInfluences)
				{
					refreshTelemetry = true;
					break;
				}
			}

			if (refreshTelemetry)
			{
				// The task is discarded rather than awaited. UpdateCharacteristics still runs
				// synchronously inside it, before its first await.
				_ = ComputeTelemetryAsync();
			}
		}

		private async Task ComputeTelemetryAsync()
		{
			// Skipped when there is no save data or no characteristics module.
			if (_saveData == null || CharacteristicsModule == null)
			{
				return;
			}
			CharacteristicsModule.UpdateCharacteristics();

			await Task.CompletedTask;
		}

		private void Reset()
		{
			_forceInactive = false;
		}

		private bool TryLoadVehicleModel(VehicleSaveData vehicleSaveData)
		{
			// The model is taken straight from the save data. Null means the catalog lookup found
			// nothing, which is logged with the model's unique ID.
			_vehicleModel = vehicleSaveData.VehicleModel;

			if (_vehicleModel == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.Traffic>("Actor",$"TryLoadVehicleModel : VehicleModel {vehicleSaveData.ModelDescUniqueID} not present in catalog");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Assigning null removes the old module and then passes null to AddModule, where neither
		/// list check matches.
		/// </summary>
		private void ReplaceModule<T>(ref T cachedModule, T newValue) where T : IActorModule
		{
			if (cachedModule != null)
			{
				RemoveModule(cachedModule);
			}

			cachedModule = newValue;
			AddModule(cachedModule);
		}

		#region Builder

		private void OnActorCreationComplete(TrafficActor actor)
		{
			// Relays the builder's completion to CreationCompleted subscribers first, then to
			// CreationCompletedEvent subscribers.
			if (_creationCompletedEvent != null)
			{
				_creationCompletedEvent(actor);
			}

			if (_builderAccessorCreationCompletedEvent != null)
			{
				_builderAccessorCreationCompletedEvent(actor);
			}
		}

		private void OnCreationStepChanged(TrafficActor actor, int step)
		{
			if (_builderAccessorCreationStepChangedEvent != null)
			{
				// Passes this actor as the accessor rather than the actor argument sent by the
				// builder.
				_builderAccessorCreationStepChangedEvent(this, step);
			}
		}

		#endregion
	}
}
