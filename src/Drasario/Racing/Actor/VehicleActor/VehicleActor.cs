/*
 * Configures and drives a vehicle actor in the scene through two setup passes. PreloadInitialize
 * stores the save data, resolves the vehicle model and feeds the parts and customization modules,
 * then runs every registered preload module. Initialize then brings up sound, dynamics, replay,
 * input, race, effects and data modules, and finally runs the registered initialization modules
 * before marking the actor ready and raising InitializationCompleted. AddModule sorts incoming
 * modules into the two lists those passes walk. Update does nothing until that flag is set, and
 * the attached GameController both receives per-frame updates and separates player control from AI
 * control.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core.Catalogs;
using Cinemachine;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Game;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;
using static Drasario.Racing.RacingTags;
using Drasario.Racing.Vehicle.Save;
using Drasario.Vehicle;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// The IVehicleActor configures dynamics, graphics and gameplay for a vehicle in the scene.
    /// Use the VehicleActorBuilder to create a new instance of VehicleActor and adjust the internal behaviors for your needs.
    /// </summary>
    [UseVisualElements]
    public sealed class VehicleActor : IVehicleActor, IPausable, IRenderingAccessor, IDynamicsAccessor
    {
        [SerializeField, Tooltip("Additional QualityTags that can help determine which Quality has to be used")] private UserQualityTags _userQualityTags = new UserQualityTags();
        
        /// <summary>
        /// Serialized so it can be set on the prefab, and also settable at runtime through
        /// MergeDomain; GetActorMergeDomain returns the same value.
        /// </summary>
        [SerializeField] private ActorMergeDomain _mergeDomain;
        [SerializeField] private ActorType _actorType;

        /// <summary>
        /// Serialized flags exposed read-only through ActivateCameraEffects and
        /// ActivateGhostEffect; nothing else in this class reads them.
        /// </summary>
        [SerializeField] private bool _activateCameraEffects;
        [SerializeField] private bool _activateGhostEffect;
        /// <summary>
        /// Applied to DynamicsModule.IsAutomatic during Initialize, and only when dynamics exist.
        /// </summary>
        [SerializeField] private bool _isAutomatic;

        /// <summary>
        /// Set to true only at the end of Initialize; while false, Update skips all per-frame
        /// module work.
        /// </summary>
        private bool _isInitialized;

        private VehicleSaveData _saveData;
        private VehicleModel _vehicleModel;
        
        /// <summary>
        /// Cleared by Reset whenever the race module reports a restart, so a forced inactive state
        /// lasts until the next restart unless it is set again.
        /// </summary>
        private bool _forceInactive;

        /// <summary>
        /// Owned by this actor: SetGameController disables and disposes the previous controller
        /// when replacing it, and a non-null value is what marks Input-mode control as player
        /// control.
        /// </summary>
        private GameController _gameController;

        // cached in class to avoid allocations
        private VehicleActorPartAggregator _vehicleActorPartAggregator;

        // Used to Preload and Initialize separately some modules
        private List<IPreloadInitializationActorModule> _modulesToPreloadInitialize;
        /// <summary>
        /// Created by AddModule only when the first matching module arrives, so it stays null when
        /// no module needs the late pass; Initialize runs its entries in the order they were added,
        /// after all built-in modules.
        /// </summary>
        private List<IInitializationActorModule> _modulesToInitialize;

        /// <summary>
        /// Becomes true only through SetPersistentMode, after the object has been detached and
        /// marked to survive scene loads.
        /// </summary>
        private bool _isPersistent;

        /// <summary>
        /// Backing fields for the module properties below, whose setters hand replacement to
        /// ReplaceModule instead of assigning directly.
        /// </summary>
        private IVehicleActorCharacteristicsModule _characteristicsModule;
        private IVehicleActorStatisticsModule _statisticsModule;
        private IVehicleActorGhostModule _ghostModule;
        private IVehicleActorReplayModule _replayModule;

        /// <summary>
        /// The custom event accessors remove a handler before adding it, so subscribing the same
        /// handler twice still leaves one copy and it is invoked once.
        /// </summary>
        private Action _initializationCompletedEvent;
        private Action _gameControllerChangedEvent;

        /// <summary>
        /// Raised at the end of Initialize after _isInitialized is set, so handlers already see
        /// IsInitialized as true.
        /// </summary>
        public event Action InitializationCompleted
        {
            add
            {
                _initializationCompletedEvent -= value;
                _initializationCompletedEvent += value;
            }
            remove
            {
                _initializationCompletedEvent -= value;
            }
        }

        /// <summary>
        /// Raised by SetGameController only when the controller actually changes, after the new
        /// controller is stored and enabled.
        /// </summary>
        public event Action GameControllerChangedEvent
        {
            add
            {
                _gameControllerChangedEvent -= value;
                _gameControllerChangedEvent += value;
            }
            remove
            {
                _gameControllerChangedEvent -= value;
            }
        }

        /// <summary>
        /// Returns true when the VehicleActor is fully initialized.
        /// </summary>
        public bool IsInitialized => _isInitialized;
        /// <summary>
        /// Assigned by PreloadInitialize even when the passed data is null and preloading fails.
        /// </summary>
        public VehicleSaveData SaveData => _saveData;

        public override VehicleModel VehicleModel => _vehicleModel;
        /// <summary>
        /// Guards the three IsControlledBy properties, which dereference DynamicsModule.Dynamics;
        /// when this is false all three are false.
        /// </summary>
        public override bool IsControllable => DynamicsModule != null && DynamicsModule.Dynamics != null;
        /// <summary>
        /// AI and player control share ControlMode.Input; the only thing that tells them apart is
        /// whether a game controller is attached.
        /// </summary>
        public override bool IsControlledByAI => IsControllable && DynamicsModule.Dynamics.ControlMode == ControlMode.Input && _gameController == null;
        /// <summary>
        /// Record mode ignores the game controller, so a vehicle in Record mode reports this even
        /// while a controller is attached.
        /// </summary>
        public override bool IsControlledByRecord => IsControllable && DynamicsModule.Dynamics.ControlMode == ControlMode.Record;
        public override bool IsControlledByPlayer => IsControllable && DynamicsModule.Dynamics.ControlMode == ControlMode.Input && _gameController != null;
        public override bool IsPersistent => _isPersistent;

        /// <summary>
        /// Set the domain over which this vehicle will be merged
        /// </summary>
        public ActorMergeDomain MergeDomain { get => _mergeDomain; set => _mergeDomain = value; }

        /// <summary>
        /// The actor type shouldn't be used anymore. If you want to check what kind of actor it is, use VehicleActor.IsControlledByXXX methods.
        /// </summary>
        [Obsolete(" The actor type shouldn't be used anymore. If you want to check what kind of actor it is, use VehicleActor.IsControlledByXXX methods.")]
        public override ActorType ActorType { get => _actorType; set => _actorType = value; }

        /// <summary>
        /// Do you want to activate the Camera Effects?
        /// </summary>
        public bool ActivateCameraEffects => _activateCameraEffects;

        /// <summary>
        /// Do you want to activate the Ghost Effect?
        /// </summary>
        public bool ActivateGhostEffect => _activateGhostEffect;

        /// <summary>
        /// The UserQualityTags to use when specific Quality are requested
        /// </summary>
        public UserQualityTags UserQualityTags => _userQualityTags;

        public override bool ForceInactive { get => _forceInactive; set => _forceInactive = value; }

        public GameController GameController => _gameController;

        /// <summary>
        /// Unlike IsControllable, this has no null check on DynamicsModule, so it requires that
        /// module to exist.
        /// </summary>
        public bool HasDynamics => DynamicsModule.HasDynamics;
        /// <summary>
        /// Requires the actor to have been built by a VehicleActorBuilder; the as-cast gives null
        /// for any other builder.
        /// </summary>
        public override string GameObjectName => (Builder as VehicleActorBuilder).GameObjectName;

        /// <summary>
        /// Reads the entity straight from the dynamics, so both DynamicsModule and its Dynamics
        /// must exist.
        /// </summary>
        public Unity.Entities.Entity EntityECS =>  DynamicsModule.Dynamics.EntityECS;

        public IActor Actor => this;

        public IVehicleActorCharacteristicsModule CharacteristicsModule
        {
            get => _characteristicsModule;
            set => this.ReplaceModule(ref _characteristicsModule, value);
        }
        public IVehicleActorStatisticsModule StatisticsModule
        {
            get => _statisticsModule;
            set => this.ReplaceModule(ref _statisticsModule, value);
        }
        public IVehicleActorGhostModule GhostModule
        {
            get => _ghostModule;
            set => this.ReplaceModule(ref _ghostModule, value);
        }
        public IVehicleActorReplayModule ReplayModule
        {
            get => _replayModule;
            set => this.ReplaceModule(ref _replayModule, value);
        }

        /// <summary>
        /// Teardown runs in a fixed order: the restart callback is detached before base.OnDestroy
        /// runs. Local references, the game controller, event subscribers and the module lists are
        /// dropped only afterwards, and the actor then leaves the PauseManager if the manager still
        /// exists.
        /// </summary>
        protected override void OnDestroy()
        {
            // 1) Those Callbacks needs to be unregistered --

            if(RaceModule != null)
            {
                RaceModule.RaceRestartedEvent -= Reset;
            }

            // 2) We then call the parent class OnDestroy() --
            base.OnDestroy();
            
            // 3) We finally null all the rest --

            _characteristicsModule = null;
            _statisticsModule = null;
            _ghostModule = null;
            _replayModule = null;

            _saveData = null;
            _vehicleModel = null;

            // Goes through SetGameController rather than nulling the field, so the current
            // controller is disabled and disposed and listeners are notified before the event
            // delegate is cleared below. Passing null never logs the missing-dynamics error.
            SetGameController(null);

            _initializationCompletedEvent = null;
            _gameControllerChangedEvent = null;

            if (_modulesToPreloadInitialize != null)
            {
                _modulesToPreloadInitialize.Clear();
                _modulesToPreloadInitialize = null;
            }

            if (_modulesToInitialize != null)
            {
                _modulesToInitialize.Clear();
                _modulesToInitialize = null;
            }
            
            // Unlike Start, this checks Instance for null before unregistering.
            if(PauseManager.Instance != null)
                PauseManager.Instance.UnregisterPausable(this);
        }

        protected override void Start()
        {
            base.Start();

            // Pairs with the unregistration in OnDestroy; Instance is dereferenced here without a
            // null check, so the pause manager must exist by the time Start runs.
            PauseManager.Instance.RegisterPausable(this);
        }

        /// <summary>
        /// Per-frame order is data first, then effects and camera effects, then visibility when
        /// dynamics exist, and the game controller last.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            
            // Nothing below runs until Initialize has completed, because the modules updated here
            // are initialized there.
            if (!_isInitialized)
            {
                return;
            }

            if (DataModule != null)
            {
                DataModule.UpdateData();
            }

            if (FxModule != null)
            {
                FxModule.UpdateFx();
            }

            if (CameraEffectsModule != null)
            {
                CameraEffectsModule.Update();
            }

            if (DynamicsModule != null && DynamicsModule.HasDynamics)
            {
                UpdateVisibility();
            }

            if (_gameController != null)
            {
                _gameController.Update();
            }
        }

        public VehicleModel GetVehicleModel() => _vehicleModel;
        public ActorMergeDomain GetActorMergeDomain() { return MergeDomain; }
        /// <summary>
        /// Looked up on the GameObject on every call rather than cached.
        /// </summary>
        public IVehicleActorExternalMerger GetVehicleActorExternalMerger() => GetComponent<IVehicleActorExternalMerger>();
        public VehicleActorCustomizationModule GetVehicleActorCustomizationModule() => CustomizationModule as VehicleActorCustomizationModule;
        /// <summary>
        /// Created on the first request and reused afterwards, so all callers share one aggregator
        /// per actor.
        /// </summary>
        public VehicleActorPartAggregator GetVehicleActorPartAggregator()
        {
            if (_vehicleActorPartAggregator == null)
            {
                _vehicleActorPartAggregator = new VehicleActorPartAggregator(this);
            }

            return _vehicleActorPartAggregator;
        }
        public Transform GetTransform() { return transform; }
        /// <summary>
        /// Requires a VehicleActorBuilder; the as-cast gives null for any other builder.
        /// </summary>
        public Transform GetBundleRoot()
        {
            VehicleActorBuilder builder = Builder as VehicleActorBuilder;
            return builder.BundleRoot;
        }
        public IVehicleActorQualityModule GetVehicleActorQualityModule() { return QualityModule; }
        public VehicleActorResourcesModule GetVehicleActorResourcesModule()
        {
            TryGetFirstModule(out VehicleActorResourcesModule vehicleActorResourcesModule);
            return vehicleActorResourcesModule;
        }
        public Transform GetBuilderHierarchyTransform() => Builder.HierarchyObject.transform;
        public bool GetIsHierarchyCreated() => Builder.IsHierarchyCreated;
        public LODGroup GetLODGroup() => GetComponent<LODGroup>();
        public LODGroup[] GetLODGroupsInChildren(bool includeInactive) => GetComponentsInChildren<LODGroup>(includeInactive);
        /// <summary>
        /// Dereferences the result of GetVehicleActorResourcesModule, so a resources module must be
        /// attached.
        /// </summary>
        public GameObject GetHierarchyObject() => GetVehicleActorResourcesModule().HierarchyResourcesHandler.HierarchyObject;
        public UserQualityTags GetUserQualityTags() { return UserQualityTags; }
        public VehicleSaveData GetVehicleSaveData() { return _saveData; }
        /// <summary>
        /// The null-conditional covers a missing prefab, but the builder itself must be a
        /// VehicleActorBuilder.
        /// </summary>
        public override UserQualityTags GetBuilderUserQualityTags() { return (Builder as VehicleActorBuilder).VehicleActorPrefab?.UserQualityTags; }
        /// <summary>
        /// Reads the save data the builder was asked to use, not the copy held in _saveData; both
        /// casts require the vehicle builder and its build parameters type.
        /// </summary>
        public override VehicleSaveData GetBuilderVehicleSaveData() { return ((Builder as VehicleActorBuilder).BuildRequest.BuildParameters as VehicleActorBuildParameters).VehicleSaveData; }
        /// <summary>
        /// These dynamics getters read DynamicsModule.Dynamics without null checks, so they are
        /// valid only while IsControllable is true.
        /// </summary>
        public float GetBrakingPedalPosition() { return DynamicsModule.Dynamics.BrakingControl.PedalPosition; }
        public float GetSteeringControlPosition() { return DynamicsModule.Dynamics.SteeringControl.Position; }
        public float GetLongitudinalVelocityInKmph() { return DynamicsModule.Dynamics.LongitudinalVelocity * Constants.MpsToKmph; }
        public Vector3 GetVelocity() { return DynamicsModule.Dynamics.Velocity; }
        public Vector3 GetAngularVelocity() { return DynamicsModule.Dynamics.AngularVelocity; }

        /// <summary>
        /// First setup pass, meant to run before Initialize. It returns false at the first failure:
        /// null save data, a model missing from the save data, or the parts or customization module
        /// rejecting the data. Only on full success does it run the registered preload modules. The
        /// model is cleared first so a failed call never leaves the previous vehicle's model in
        /// place.
        /// </summary>
        public bool PreloadInitialize(VehicleSaveData vehicleSaveData)
        {
            _saveData = vehicleSaveData;
            _vehicleModel = null;

            if (_saveData == null)
                return false;

            if (!TryLoadVehicleModel(vehicleSaveData))
                return false;

            // Parts and customization modules are optional: an absent module is skipped, but one
            // that rejects the data fails the whole preload.
            if (PartsModule != null && !PartsModule.TryInitializeFromSaveData(_saveData))
            {
                IDrasarioLogger.LogError<RacingTags.Vehicle>(GetType().ToString(), "Could not initialize parts from SaveData");
                return false;
            }

            if (CustomizationModule != null && !CustomizationModule.TryInitializeFromSaveData(_saveData))
            {
                IDrasarioLogger.LogError<RacingTags.Vehicle>(GetType().ToString(), "Could not initialize customization from SaveData");
                return false;
            }

            //Initializes the modules "manually" cause their priority of initialization is unknown
            //so the modules which need to find data in another module needs to be preloaded manually
            //Flow : After preloadinitialize, do registration (one time initialization for the project) then do initialize
            if (_modulesToPreloadInitialize != null)
            {
                foreach (IPreloadInitializationActorModule module in _modulesToPreloadInitialize)
                {
                    module.PreloadInitialize();
                }
            }

            return true;
        }
        /// <summary>
        /// Second setup pass, expected after a successful PreloadInitialize. It brings up built-in
        /// modules in a set order, fits colliders to the renderers, hooks part switching and then
        /// runs the registered initialization modules, so those late modules find every built-in
        /// module already initialized.
        /// </summary>
        public void Initialize(VehicleActorBuildParameters buildParameters)
        {
            // The UI data module is optional; when present, it receives the nickname before any
            // other module initializes.
            if (TryGetFirstModule(out VehicleActorUIDataModule uiDataModule))
            {
                uiDataModule.Nickname = buildParameters.Name;
            }

            // 1)
            if (SoundModule != null)
            {
                SoundModule.Initialize();
            }

            // ReplayModule is initialized inside this branch, so on a vehicle without dynamics the
            // replay module is never initialized here.
            if (DynamicsModule != null && DynamicsModule.HasDynamics)
            {
                var vehicleData = DynamicsModule.Dynamics;
            DynamicsModule.Initialize();
                // Set after DynamicsModule.Initialize, so the serialized _isAutomatic value is
                // applied after that call.
                DynamicsModule.IsAutomatic = _isAutomatic;

                if (ReplayModule != null)
                {
                    ReplayModule.Initialize();
                }
            }

            // 1.5) 
            if (this.VehicleInputControllerActorModule != null)
            {
                this.VehicleInputControllerActorModule.Initialize(this, buildParameters.VehicleInputControllerActorModuleParameters);
            }

            if (this.RaceModule != null)
            {
                // Subscribed before RaceModule.Initialize and unsubscribed in OnDestroy; each
                // restart then clears ForceInactive.
                this.RaceModule.RaceRestartedEvent += Reset;
                this.RaceModule.Initialize();
            }

            if (this.FxModule != null)
            {
                this.FxModule.Initialize();
            }

            if (this.CameraEffectsModule != null)
            {
                this.CameraEffectsModule.Initialize();
            }

            if (DataModule != null)
            {
                DataModule.Initialize();
            }

            // 2)
            InitializeGraphics();

            // 3) We know adjust the collider with the current graphic objects.
            if (DynamicsModule != null)
            DynamicsModule.FitCollidersToRenderers(this);

            // Part switches are listened to only when a statistics module and the concrete parts
            // module both exist, since the handler's only job is recomputing telemetry.
            VehicleActorPartsModule vehicleActorPartModule = PartsModule as VehicleActorPartsModule;
            if (StatisticsModule != null && vehicleActorPartModule != null)
            {
                vehicleActorPartModule.PartsSwitchedEvent += OnPartsSwitched;
            }

            //Initializes the modules "manually" cause their priority of initialization is unknown
            //so the modules which need to find data in another module needs to be preloaded manually
            //Flow : After preloadinitialize, do registration (one time initialization for the project) then do initialize
            if (_modulesToInitialize != null)
            {
                foreach (IInitializationActorModule module in _modulesToInitialize)
                {
                    module.Initialize();
                }
            }

            // The flag goes up only after every module above has initialized, which unlocks
            // Update.
            _isInitialized = true;

            _initializationCompletedEvent?.Invoke();
        }

        /// <summary>
        /// After base registration, a module that implements both interfaces lands in both lists;
        /// each list keeps add order, which is the order its pass runs it in.
        /// </summary>
        public override void AddModule(IActorModule newModule)
        {
            base.AddModule(newModule);

            if (newModule is IPreloadInitializationActorModule preloadInitializationModule)
            {
                if (_modulesToPreloadInitialize == null)
                {
                    _modulesToPreloadInitialize = new List<IPreloadInitializationActorModule>(1);
                }

                _modulesToPreloadInitialize.Add(preloadInitializationModule);
            }

            if (newModule is IInitializationActorModule initializationModule)
            {
                if (_modulesToInitialize == null)
                {
                    _modulesToInitialize = new List<IInitializationActorModule>(1);
                }

                _modulesToInitialize.Add(initializationModule);
            }
        }

        /// <summary>
        /// Removes the module from the pass lists before the base class forgets it, the reverse of
        /// AddModule's order.
        /// </summary>
        public override void RemoveModule(IActorModule removedModule)
        {
            if (removedModule is IPreloadInitializationActorModule preloadInitializationModule)
            {
                _modulesToPreloadInitialize.Remove(preloadInitializationModule);
            }

            if (removedModule is IInitializationActorModule initializationModule)
            {
                _modulesToInitialize.Remove(initializationModule);
            }

            base.RemoveModule(removedModule);
        }

        public void OnGamePaused()
        {
        }

        public void OnGameResumed()
        {
           
        }

        /// <summary>
        /// No-op when the same controller is passed again, so repeated calls neither dispose nor
        /// re-enable it. On a change, the dynamics module receives the new controller first, the
        /// old one is disabled and disposed, the new one is stored and enabled, and listeners are
        /// notified last. Without a dynamics module, a non-null controller is still stored after
        /// the error is logged.
        /// </summary>
        public override void SetGameController(GameController gameController)
        {
            if (_gameController != gameController)
            {
                if (DynamicsModule != null)
                {
                    DynamicsModule.SetGameController(gameController);
                }
                else if (gameController != null)
                {
                    IDrasarioLogger.LogError<RacingTags.Vehicle>(GetType().ToString(), "Create a dynamics module before setting a game controller");
                }

                if (_gameController != null)
                {
                    _gameController.Disable();
                    _gameController.Dispose();
                }
                _gameController = gameController;

                if (gameController != null)
                {
                    gameController.Enable();
                }

                _gameControllerChangedEvent?.Invoke();
            }
        }

        /// <summary>
        /// Stops replay writing for the intro and calls TryPauseSimulation with false;
        /// OnStopIntroSequence resumes replay writing but leaves the simulation untouched.
        /// </summary>
        public void OnStartIntroSequence()
        {
            if (ReplayModule != null)
            {
                ReplayModule.PauseReplayWriting(true);
            }

            if (DynamicsModule != null)
            {
                DynamicsModule.TryPauseSimulation(false);
            }
        }

        public void OnStopIntroSequence()
        {
            if (ReplayModule != null)
            {
                ReplayModule.PauseReplayWriting(false);
            }
        }

        /// <summary>
        /// Within this class, only the replay stop methods turn sound back on after this.
        /// </summary>
        public override void PostStopRaceMode()
        {
            if (SoundModule != null)
            {
                SoundModule.SetActivated(false);
            }

            if (RaceModule != null)
            {
                // At the end of race, we need to stop the physic updates, so we have to manually stop the race mode.
                RaceModule.StopRace();
            }
        }

        /// <summary>
        /// Returns false without touching sound when there is no replay module. Otherwise sound is
        /// muted until a stop method reactivates it, and the module's result is passed through.
        /// </summary>
        public bool TryStartWritingReplay(bool hasRewindMode, bool writeReplayDebug)
        {
            if (ReplayModule != null)
            {
                if (SoundModule != null)
                {
                    SoundModule.SetActivated(false);
                }

                return ReplayModule.TryStartWritingReplay(hasRewindMode, writeReplayDebug);
            }

            return false;
        }

        public bool TryStopWritingReplay(out byte[] replayContent, out bool hasSpeedHackDetected, bool disposeReplayWriter)
        {
            if (ReplayModule != null)
            {
                if (SoundModule != null)
                {
                    SoundModule.SetActivated(true);
                }

                // Speed-hack detection is requested only while a race module exists and has no
                // score set; once a score is recorded, it is skipped.
                bool updateSpeedHackDetection = RaceModule != null && RaceModule.IsScoreSet == false;

                return ReplayModule.TryStopWritingReplay(updateSpeedHackDetection, out replayContent, out hasSpeedHackDetected, disposeReplayWriter);
            }

            // Without a replay module, the out values describe an empty result: no content and no
            // detection.
            replayContent = null;
            hasSpeedHackDetected = false;
            disposeReplayWriter = false;

            return false;
        }

        /// <summary>
        /// Mirrors TryStartWritingReplay: mutes sound only when a replay module exists, then
        /// returns that module's result.
        /// </summary>
        public bool TryStartReadingReplay(bool isMotionLocked, byte[] replayContent, bool hasRewindMode, bool readReplayDebug)
        {
            if (ReplayModule != null)
            {
                if (SoundModule != null)
                {
                    SoundModule.SetActivated(false);
                }

                return ReplayModule.TryStartReadingReplay(isMotionLocked, replayContent, hasRewindMode, readReplayDebug);
            }

            return false;
        }

        /// <summary>
        /// Sound is reactivated before the replay module is asked to stop, even if that module then
        /// reports failure.
        /// </summary>
        public bool TryStopReadingReplay(bool disposeReplayReader)
        {
            if (ReplayModule != null)
            {
                if (SoundModule != null)
                {
                    SoundModule.SetActivated(true);
                }

                return ReplayModule.TryStopReadingReplay(disposeReplayReader);
            }

            return false;
        }

        /// <summary>
        /// Awaitable entry point to the same telemetry computation that part switches trigger; it
        /// completes at once when save data, characteristics or statistics are missing.
        /// </summary>
        public async Task InitializeStatistics()
        {
            await ComputeTelemetryAsync();
        }

        /// <summary>
        /// Unparents first because Unity's DontDestroyOnLoad applies only to root GameObjects;
        /// IsPersistent then reports the change.
        /// </summary>
        public override void SetPersistentMode()
        {
            transform.SetParent(null);
            DontDestroyOnLoad(gameObject);
            _isPersistent = true;
        }

        /// <summary>
        /// Handler for RaceRestartedEvent; a restart clears ForceInactive and nothing else.
        /// </summary>
        private void Reset()
        {
            _forceInactive = false;
        }

        /// <summary>
        /// The model comes from the save data itself; a null model is logged with the save's model
        /// ID and fails the preload, leaving _vehicleModel null.
        /// </summary>
        private bool TryLoadVehicleModel(VehicleSaveData vehicleSaveData)
        {
            _vehicleModel = vehicleSaveData.VehicleModel;
            if (_vehicleModel == null)
            {
                Common.Logger.LogError(GetType().Name, $"TryLoadVehicleModel : VehicleModel {vehicleSaveData.ModelDescUniqueID} not present in catalog");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Visible by default. With a ghost module, the ghost value is refreshed first and only a
        /// value of exactly 0 hides the vehicle, so 0.3 keeps it visible. The flag is then passed
        /// by ref to the dynamics module's visibility update.
        /// </summary>
        private void UpdateVisibility()
        {
            bool isVisible = true;
            if (GhostModule != null)
            {
                GhostModule.UpdateGhostitude();
                isVisible = GhostModule.Ghostitude != 0f;
            }

            if (DynamicsModule != null)
            {
                DynamicsModule.UpdateVisibilityData(ref isVisible);
            }
        }

        /// <summary>
        /// Mutes sound only when the race module reports racing and finished at the same time;
        /// otherwise sound is left as it is.
        /// </summary>
        private void OnRewindDataRead()
        {
            if (SoundModule != null)
            {
                if (RaceModule != null && RaceModule.IsRacing && RaceModule.IsRaceFinished)
                {
                    SoundModule.SetActivated(false);
                }
            }
        }

        private void InitializeGraphics()
        {
        }

        /// <summary>
        /// Stops scanning at the first part whose type has dynamic influences. With three parts
        /// where only the second has them, the loop breaks at index 1 and telemetry is recomputed
        /// once; with none, nothing happens. applyToSave plays no part in the decision.
        /// </summary>
        private void OnPartsSwitched(List<VehiclePart> partDescriptions, bool applyToSave)
        {
            int partDescriptionCount = partDescriptions.Count;
            bool recalculateTelemetry = false;

            for (int i = 0; i < partDescriptionCount; i++)
            {
                if (partDescriptions[i].PartCollection.PartTypeDescription.HasDynamicInfluences)
                {
                    recalculateTelemetry = true;
                    break;
                }
            }

            if (recalculateTelemetry)
            {
                ComputeTelemetryAsync();
            }

        }

        /// <summary>
        /// Characteristics are refreshed synchronously before the statistics computation is
        /// awaited; returns at once when any of the three inputs is missing.
        /// </summary>
        private async Task ComputeTelemetryAsync()
        {
            if(_saveData == null || CharacteristicsModule == null || StatisticsModule == null)
            {
                return;
            }

            CharacteristicsModule.UpdateCharacteristics();
            await StatisticsModule.ComputeStatisticsAsync();
        }
    }
}
