/*
 * Keeps a vehicle actor's per-concern modules in step with the vehicle's physics simulation (the
 * Dynamics component). The dynamics module makes sure a Dynamics component exists, builds its
 * parts from a profile, and locks or unlocks motion on race events. The data and FX modules read
 * that Dynamics: the data module copies velocity each update, and the FX module routes its
 * collision, aero, axle, engine and gearbox events to sounds and effects and tilts a "Bundled"
 * child by pitch and roll. Modules find each other through the owning VehicleActor in Initialize,
 * so the modules they read must already be attached by then. Race module events drive resets,
 * motion locks and event subscriptions, the network module owns a client player registered with
 * the multiplayer singleton, and the part openers module waits for the builder's
 * creation-completed event.
 */
using UnityEngine;
using UnityEngine.Events;
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.TrackNetwork;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle;
using Drasario.Racing.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.DynamicsContext;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Vehicle.Profile;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Copies motion values from the vehicle's Dynamics into the base data setters on each
    /// UpdateData call. Dynamics is looked up once, in Initialize, so a dynamics module attached
    /// after that is not picked up and UpdateData stays a no-op.
    /// </summary>
    public class VehicleActorDataModule : IVehicleActorDataModule
    {
        #region Properties
        protected VehicleActor VehicleActor => _vehicleActor;
        #endregion

        #region Members
        private VehicleActor _vehicleActor;
        /// <summary>
        /// Cached simulation component. It stays null when the actor had no dynamics module at
        /// Initialize, and Delete clears it.
        /// </summary>
        private Drasario.Vehicle.Dynamics _dynamics;
        #endregion

        #region Constructor
        public VehicleActorDataModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
        }

        #endregion
        #region Destructor
        /// <summary>
        /// Only the cached Dynamics is released; the actor reference is kept.
        /// </summary>
        public override void Delete()
        {
            _dynamics = null;
        }
        #endregion
        #region Public Methods
        public override void Deactivate()
        {
        }

        public override void Activate()
        {
        }

        /// <summary>
        /// Must run after the actor's DynamicsModule is assigned, otherwise _dynamics stays null.
        /// </summary>
        public override void Initialize()
        {
            if (_vehicleActor.DynamicsModule != null)
            {
                _dynamics = _vehicleActor.DynamicsModule.Dynamics;
            }
        }

        /// <summary>
        /// Velocity is passed as the full vector, and the longitudinal component goes to a separate
        /// speed setter; both are skipped while no Dynamics is cached.
        /// </summary>
        public override void UpdateData()
        {
            if (_dynamics != null)
            {
                SetVelocity(_dynamics.Velocity);
                SetSpeedFromLongitudinalVelocity(_dynamics.LongitudinalVelocity);
            }
        }
        #endregion
    }
}

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Owns the Dynamics component on the actor's GameObject. It builds its sub-components from a
    /// VehicleDynamicsProfile, forwards event registration to it, and ties motion locking and reset
    /// to race module events.
    /// </summary>
    public class VehicleActorDynamicsModule : IVehicleActorDynamicsModule
    {
        #region Properties
        public bool HasDynamicsProfile => _vehicleDynamicsProfile != null;
        /// <summary>
        /// These profile-backed properties read _vehicleDynamicsProfile without a null check, so
        /// they need HasDynamicsProfile to be true, which happens only once
        /// InitializeDynamicsComponentCoroutine has run.
        /// </summary>
        public bool UseSimplifiedCollider => _vehicleDynamicsProfile.UseSimplifiedCollider;
        public bool HasCollision => _vehicleDynamicsProfile.HasCollision;
        public bool HasCollisionWithVehicle => _vehicleDynamicsProfile.HasCollisionWithVehicle;
        public string[] DamageablePartNames => _vehicleDynamicsProfile.DamageablePartNames;
        public bool IsMotionLockedAtStart => _vehicleDynamicsProfile.IsMotionLockedAtStart;

        public override VehiclePhysicsDescription.DynamicsMode DynamicsMode => _vehicleDynamicsProfile.DynamicsMode;
        #endregion
        #region Members
        private VehicleActor _vehicleActor;
        private VehicleDynamicsProfile _vehicleDynamicsProfile;
        /// <summary>
        /// Guards against subscribing to the race module twice, since both Initialize and
        /// OnModuleAdded can register.
        /// </summary>
        private bool _isRegisteredToRaceModule;
        #endregion

        #region Constructor
        /// <summary>
        /// The component-creation step may add a CarDynamics, so Dynamics is read again afterwards
        /// to reflect what is on the GameObject now.
        /// </summary>
        public VehicleActorDynamicsModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;

            TryCreateRequiredComponents();
            Dynamics = _vehicleActor.GetComponent<Drasario.Vehicle.Dynamics>();
        }
        #endregion
        #region Destructor
        /// <summary>
        /// Unsubscribes from the race module only if subscribed, then detaches this module's
        /// handlers from every Dynamics event; each unregister call is a no-op when Dynamics is
        /// null.
        /// </summary>
        public override void Delete()
        {
            IVehicleActorRaceModule raceModule = _vehicleActor.RaceModule;
            if (_isRegisteredToRaceModule && raceModule != null)
            {
                UnregisterToRaceModule(raceModule);
            }
            UnregisterToCollisionEvent(HandleDynamicsCollisionEvent);
            UnregisterToAeroEvent(HandleDynamicsAeroEvent);
            UnregisterToAxleEvent(HandleDynamicsAxleEvent);
            UnregisterToEngineEvent(HandleDynamicsEngineEvent);
            UnregisterToGearBoxEvent(HandleDynamicsGearBoxEvent);

            // delete instances
            _vehicleActor = null;

            base.Delete();
        }
        #endregion
        #region Public Methods
        public override void Deactivate()
        {
            Dynamics.Deactivate();
        }

        public override void Activate()
        {
            Dynamics.Activate();
        }

        /// <summary>
        /// Covers a race module that is already attached; OnModuleAdded covers one attached later,
        /// and the flag keeps the two paths from doubling subscriptions.
        /// </summary>
        public override void Initialize()
        {
            IVehicleActorRaceModule raceModule = _vehicleActor.RaceModule;
            // register to the race module
            if (!_isRegisteredToRaceModule && raceModule != null)
            {
                RegisterToRaceModule(raceModule);
            }
        }

        public override void OnModuleAdded(IActorModule addedModule)
        {
            base.OnModuleAdded(addedModule);

            // register to the race module
            IVehicleActorRaceModule raceModule = addedModule as IVehicleActorRaceModule;
            if (!_isRegisteredToRaceModule && raceModule != null)
            {
                RegisterToRaceModule(raceModule);
            }
        }

        /// <summary>
        /// Unregisters from the removed module instance itself rather than from
        /// _vehicleActor.RaceModule.
        /// </summary>
        public override void OnModuleRemoved(IActorModule removedModule)
        {
            base.OnModuleRemoved(removedModule);

            // deregister from the race module
            IVehicleActorRaceModule raceModule = removedModule as IVehicleActorRaceModule;
            if (_isRegisteredToRaceModule && raceModule != null)
            {
                UnregisterToRaceModule(raceModule);
            }
        }

        /// <summary>
        /// The parameters must be a DynamicsInitializationParameters, because the direct cast
        /// throws otherwise. The profile is stored first, so UseSimplifiedCollider, DynamicsMode,
        /// HasCollision and the other profile properties read below are valid. The body has no
        /// yield before the final yield break, so all of it runs on the first MoveNext.
        /// </summary>
        public override IEnumerator InitializeDynamicsComponentCoroutine(IVehicleActor vehicleActor, object parameters)
        {
            DynamicsInitializationParameters vehicleActorDynamicsInitializationParameters = (DynamicsInitializationParameters)parameters;

            _vehicleDynamicsProfile = vehicleActorDynamicsInitializationParameters.VehicleDynamicsProfile;
            bool useSimplifiedCollider = UseSimplifiedCollider;
            // The model's physics description must be a VehiclePhysicsDescription; the 'as' cast
            // gives null for any other type.
            VehiclePhysicsDescription vehiclePhysicsDescription = _vehicleActor.VehicleModel.GetPhysicsDescription() as VehiclePhysicsDescription;
            VehiclePhysicsDescription.DynamicsDataDynamicsMode dynamicsData = vehiclePhysicsDescription.GetDynamicsDataDynamicsMode(DynamicsMode);
            // Context data is built for the dynamics mode chosen by the profile and tagged with
            // the description's UniqueId.
            List<ContextData> contextDataDescriptions = dynamicsData.BuildContextsDataDescription(vehiclePhysicsDescription.UniqueId);

            Dynamics.InstantiateComponents(vehicleActorDynamicsInitializationParameters.VehicleDynamicsProfile.IsHero, dynamicsData.DynamicsData, 
                contextDataDescriptions, vehicleActorDynamicsInitializationParameters.VehicleDynamicsProfile.InputController as VehicleInputController, 
                useSimplifiedCollider, HasCollision, HasCollisionWithVehicle, DamageablePartNames, 
                vehicleActorDynamicsInitializationParameters.LocalBoundsInitialized, vehicleActorDynamicsInitializationParameters.LocalBounds);
            // to push transform update
            Quaternion rotation = _vehicleActor.transform.rotation;
            // Writing identity and then the saved rotation leaves the final orientation unchanged
            // while assigning the transform twice.
            _vehicleActor.transform.rotation = Quaternion.identity;
            _vehicleActor.transform.rotation = rotation;
            // Initialization leaves the simulation paused after starting dynamics; Reset is what
            // unpauses it.
            Dynamics.TryPauseSimulation(true);
            Dynamics.StartDynamics();
            // Motion starts locked or free according to the profile; the race start or
            // race-mode-stop events clear the lock.
            IsMotionLocked = IsMotionLockedAtStart;

            // Handlers are attached only after the components exist. These handlers of this module
            // have empty bodies.
            RegisterToCollisionEvent(HandleDynamicsCollisionEvent);
            RegisterToAeroEvent(HandleDynamicsAeroEvent);
            RegisterToAxleEvent(HandleDynamicsAxleEvent);
            RegisterToEngineEvent(HandleDynamicsEngineEvent);
            RegisterToGearBoxEvent(HandleDynamicsGearBoxEvent);

            // Runs last, so the hero drift ratio is written once dynamics components are in place.
            OnDynamicsInitialized();
            yield break;
        }

        /// <summary>
        /// Called on race restart. It restarts dynamics, resumes the simulation (unlike the
        /// initialization path, which leaves it paused) and re-applies the profile's starting
        /// motion lock.
        /// </summary>
        public override void Reset()
        {
            Dynamics.StartDynamics();
            Dynamics.TryPauseSimulation(false);
            IsMotionLocked = IsMotionLockedAtStart;
        }

        public override void FitCollidersToRenderers(IVehicleActor vehicleActor)
        {
            // Fits the capsule only when the actor has no Dynamics component; see
            // TryFitCapsuleCollider.
            TryFitCapsuleCollider(vehicleActor);
        }

        public override void SetGameController(GameController gameController)
        {
            if (gameController == null)
            {
                return;
            }
            // Returns when the actor's input controller module is null or not a
            // VehicleInputControllerActorModule; otherwise the simulation reads input from that
            // module's controller.
            if ((gameController.Actor as VehicleActor).VehicleInputControllerActorModule is not VehicleInputControllerActorModule vehicleInputControllerActorModule)
            {
                return;
            }
            Dynamics.SetInputController(vehicleInputControllerActorModule.InputController as VehicleInputController);
        }

        public override void UpdateVisibilityData(ref bool isVisible)
        {
        }

        public override void SetTransformWithVelocity(Vector3 position, Quaternion rotation, bool initializeTransform, bool frontPosition = false, float initialLongitudinalVelocity = 0f)
        {
            Dynamics.SetTransformWithVelocity(position, rotation, initializeTransform, frontPosition, initialLongitudinalVelocity);
            // Fired after the move, so listeners see the new transform and velocity.
            FireDynamicsMotionSetEvent();
        }

        /// <summary>
        /// Non-ground contacts are always valid. A ground contact counts only when the vehicle is
        /// airborne on a non-road material, or when at least one wheel joint is broken. Examples:
        /// road ground, airborne, 0 broken joints gives invalid; non-road ground, airborne gives
        /// valid; road ground, on the wheels, 1 broken joint gives valid.
        /// </summary>
        public override void HandleCollisionValidationEvent(object sender, TrackMaterialData materialData, Collision collision, out bool isCollisionValid)
        {
            Drasario.Vehicle.Dynamics dynamics = Dynamics;
            if (materialData.IsGround)
            {
                // ignore ground collision if not in the air
                isCollisionValid = ((materialData.MaterialCategory != TrackMaterialCategory.Road && dynamics.IsInTheAir) 
                    || dynamics.GetWheelJointBrokenCount() > 0);
            }
            else
            {
                isCollisionValid = true;
            }
        }

        public override bool TryPauseSimulation(bool pause)
        {
            return Dynamics.TryPauseSimulation(pause);
        }

        public override bool TryBackOnTrack(float initialLongitudinalVelocity)
        {
            // Returns false instead of throwing when no Dynamics component is present.
            return Dynamics != null && Dynamics.TryBackOnTrack(initialLongitudinalVelocity);
        }

        /// <summary>
        /// Each register/unregister wrapper is a no-op while Dynamics is null, so a handler passed
        /// before Dynamics exists is never attached later.
        /// </summary>
        public override void RegisterToCollisionEvent(Action<CollisionEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.CollisionEventHandler += eventHandler;
            }
        }

        public override void UnregisterToCollisionEvent(Action<CollisionEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.CollisionEventHandler -= eventHandler;
            }
        }

        public override void RegisterToAeroEvent(Action<AeroEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.AeroEventHandler += eventHandler;
            }
        }

        public override void UnregisterToAeroEvent(Action<AeroEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.AeroEventHandler -= eventHandler;
            }
        }

        public override void RegisterToAxleEvent(Action<AxleEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.AxleEventHandler += eventHandler;
            }
        }

        public override void UnregisterToAxleEvent(Action<AxleEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.AxleEventHandler -= eventHandler;
            }
        }

        public override void RegisterToEngineEvent(Action<EngineEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.EngineEventHandler += eventHandler;
            }
        }

        public override void UnregisterToEngineEvent(Action<EngineEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.EngineEventHandler -= eventHandler;
            }
        }

        public override void RegisterToGearBoxEvent(Action<GearBoxEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.GearBoxEventHandler += eventHandler;
            }
        }

        public override void UnregisterToGearBoxEvent(Action<GearBoxEventArgs> eventHandler)
        {
            if (Dynamics != null)
            {
                Dynamics.GearBoxEventHandler -= eventHandler;
            }
        }

        #endregion

        #region Public Classes
        /// <summary>
        /// Carries the profile plus optional precomputed local bounds into
        /// InitializeDynamicsComponentCoroutine. LocalBounds is used only when
        /// LocalBoundsInitialized is true.
        /// </summary>
        public class DynamicsInitializationParameters : IDynamicsInitializationParameters
        {
            #region Members
            private VehicleDynamicsProfile _vehicleDynamicsProfile;
            private bool _localBoundsInitialized;
            private Bounds _localBounds;
            #endregion
            #region Properties
            public VehicleDynamicsProfile VehicleDynamicsProfile => _vehicleDynamicsProfile;
            public bool LocalBoundsInitialized { get => _localBoundsInitialized; set => _localBoundsInitialized = value; }
            public Bounds LocalBounds { get => _localBounds; set => _localBounds = value; }
            #endregion
            #region Constructor
            public DynamicsInitializationParameters(VehicleDynamicsProfile vehicleDynamicsProfile)
            {
                _vehicleDynamicsProfile = vehicleDynamicsProfile;
            }
            #endregion
            #region Destructor
            public override void Delete()
            {
                _vehicleDynamicsProfile = null;
            }
            /// <summary>
            /// Only the profile is copied, so a clone has LocalBoundsInitialized false and default
            /// bounds until they are set again.
            /// </summary>
            public override IDynamicsInitializationParameters Clone()
            {
                return new DynamicsInitializationParameters(_vehicleDynamicsProfile);
            }
            #endregion
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Adds a CarDynamics when the GameObject has no Dynamics component; an existing one is
        /// left as it is.
        /// </summary>
        private void TryCreateRequiredComponents()
        {
            Dynamics = _vehicleActor.GetComponent<Drasario.Vehicle.Dynamics>();
            if (Dynamics == null)
            {
                _vehicleActor.gameObject.AddComponent<CarDynamics>();
            }
        }

        /// <summary>
        /// Only runs for actors without Dynamics. Radius comes from the x extent and height from
        /// the z size, and the centre is lowered so the top of the capsule meets the top of the
        /// bounds. Example: centre (0, 0.8, 0), extents (0.9, 0.7, 2.2), size z 4.4 gives radius
        /// 0.9, height 4.4, topY 1.5 and centre y 0.6.
        /// </summary>
        private void TryFitCapsuleCollider(IVehicleActor vehicleActor)
        {
            if (Dynamics != null)
            {
                return;
            }
            CapsuleCollider capsuleCollider = vehicleActor.gameObject.GetComponent<CapsuleCollider>();
            if (capsuleCollider != null && vehicleActor.RenderingModule.TryGetBodyRenderersBounds(out Bounds bounds))
            {
                capsuleCollider.radius = bounds.extents.x;
                capsuleCollider.height = bounds.size.z;
                float topY = bounds.center.y + bounds.extents.y;
                Vector3 capsuleColliderCenter = bounds.center;
                capsuleColliderCenter.y = topY - capsuleCollider.radius;
                capsuleCollider.center = capsuleColliderCenter;
            }
        }

        protected override void HandleDynamicsCollisionEvent(CollisionEventArgs collisionEventArgs)
        {
        }

        protected override void HandleDynamicsAeroEvent(AeroEventArgs aeroEventHandler)
        {
        }

        protected override void HandleDynamicsAxleEvent(AxleEventArgs axleEventHandler)
        {
        }

        protected override void HandleDynamicsEngineEvent(EngineEventArgs engineEventHandler)
        {
        }

        protected override void HandleDynamicsGearBoxEvent(GearBoxEventArgs gearBoxEventHandler)
        {
        }

        /// <summary>
        /// Only hero vehicles get the profile's drift context ratio.
        /// </summary>
        private void OnDynamicsInitialized()
        {
            if (IsHero)
            {
                SetDriftContextRatio(_vehicleDynamicsProfile.DriftContextRatio);
            }
        }


        public void SetDriftContextRatio(float driftContextRatio)
        {
            // The ratio is written to the actor's ECS entity through
            // LeveledDriftContextComponentData, not to the Dynamics component.
            LeveledDriftContextComponentData.UpdateDriftContextRatio(_vehicleActor.EntityECS, driftContextRatio);
        }
        /// <summary>
        /// Both race-mode stop and race start release the motion lock; race restart goes through
        /// Reset, which re-applies the profile's lock.
        /// </summary>
        private void OnRaceModeStopped()
        {
            IsMotionLocked = false;
        }

        private void OnRaceStarted()
        {
            IsMotionLocked = false;
        }

        private void OnRaceRestarted()
        {
            Reset();
        }

        /// <summary>
        /// Sets the flag so Initialize and OnModuleAdded do not subscribe a second time;
        /// UnregisterToRaceModule clears it.
        /// </summary>
        private void RegisterToRaceModule(IVehicleActorRaceModule raceModule)
        {
            raceModule.RaceModeStoppedEvent += OnRaceModeStopped;
            raceModule.RaceRestartedEvent += OnRaceRestarted;
            raceModule.RaceStartedEvent += OnRaceStarted;
            _isRegisteredToRaceModule = true;
        }

        private void UnregisterToRaceModule(IVehicleActorRaceModule raceModule)
        {
            raceModule.RaceModeStoppedEvent -= OnRaceModeStopped;
            raceModule.RaceRestartedEvent -= OnRaceRestarted;
            raceModule.RaceStartedEvent -= OnRaceStarted;
            _isRegisteredToRaceModule = false;
        }

        #endregion
    }
}

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Turns dynamics events into sounds and visual effects through the sound module and a
    /// VehicleFx instance, and follows game pause and resume through PauseManager.
    /// </summary>
    public class VehicleActorFxModule : IVehicleActorFxModule, IPausable
    {
        #region Events
        private Action<bool> _honkingEvent;
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice leaves a single entry.
        /// </summary>
        public event Action<bool> HonkingEvent
        {
            add
            {
                _honkingEvent -= value;
                _honkingEvent += value;
            }
            remove
            {
                _honkingEvent -= value;
            }
        }

        private Action<bool> _usingSirenEvent;
        public event Action<bool> UsingSirenEvent
        {
            add
            {
                _usingSirenEvent -= value;
                _usingSirenEvent += value;
            }
            remove
            {
                _usingSirenEvent -= value;
            }
        }
        #endregion
        #region Members
        /// <summary>
        /// Created in Initialize. UpdateFx null-checks it, but ClearFx does not.
        /// </summary>
        private VehicleFx _vehicleFx;
        private VehicleActor _vehicleActor;
        private IVehicleActorRaceModule _raceModule;
        private IVehicleActorDynamicsModule _dynamicsModule;
        private IVehicleActorSoundsModule _soundModule;
        /// <summary>
        /// Child transform named "Bundled", tilted each update by pitch and roll; _hasVibrations is
        /// true only when it was found.
        /// </summary>
        private Transform _bundledRoot;
        private bool _hasVibrations;
        #endregion

        #region Constructor
        public VehicleActorFxModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
        }
        #endregion
        #region Destructor
        /// <summary>
        /// Undoes Initialize: race and dynamics event subscriptions, the sound activation, the
        /// VehicleFx and the PauseManager registration. Subscriber lists for honking and siren are
        /// dropped as well.
        /// </summary>
        public override void Delete()
        {
            if (_raceModule != null)
            {
                _raceModule.RaceModeStartedEvent -= OnRaceModeStarted;
                _raceModule.RaceModeStoppedEvent -= OnRaceModeStopped;
                _raceModule.RaceRestartedEvent -= OnRaceRestarted;

                _raceModule = null;
            }
            if (_soundModule != null)
            {
                _soundModule.SetActivated(false);
            }
            if (_dynamicsModule != null)
            {
                UnregisterToDynamicsEvents();
                _dynamicsModule = null;
            }
            _honkingEvent = null;
            _usingSirenEvent = null;
            // delete instances
            _vehicleActor = null;
            if (_vehicleFx != null)
            {
                _vehicleFx.Delete();
                _vehicleFx = null;
            }
            PauseManager.Instance.UnregisterPausable(this);
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Reads the other modules from the actor, so they must be attached first. With a race
        /// module, dynamics events are subscribed only between race-mode start and stop; without
        /// one, they are subscribed immediately. VehicleFx is created before InitializeGraphics,
        /// which initializes it.
        /// </summary>
        public override void Initialize()
        {
            _dynamicsModule = _vehicleActor.DynamicsModule;
            _soundModule = _vehicleActor.SoundModule;
            _raceModule = _vehicleActor.RaceModule;
            if (_raceModule != null)
            {
                _raceModule.RaceModeStartedEvent += OnRaceModeStarted;
                _raceModule.RaceModeStoppedEvent += OnRaceModeStopped;
                _raceModule.RaceRestartedEvent += OnRaceRestarted;
            }
            else
            {
                RegisterToDynamicsEvents();
            }
            _vehicleFx = new VehicleFx();
            InitializeGraphics();
            PauseManager.Instance.RegisterPausable(this);
        }

        public override void Deactivate()
        {
        }

        public override void Activate()
        {
        }

        public override void UpdateFx()
        {
            if (_vehicleFx != null)
            {
                _vehicleFx.UpdateFx();
            }
            // Runs even when _vehicleFx is null; vibrations depend only on the Bundled root and
            // dynamics.
            TryUpdateVibrations();
        }

        /// <summary>
        /// Requires Initialize to have run, because _vehicleFx is dereferenced without a null
        /// check.
        /// </summary>
        public override void ClearFx()
        {
            _vehicleFx.ClearFx(false);
        }

        public void OnGamePaused()
        {
            if (_soundModule != null) // hero check is done in activation
            {
                _soundModule.TryPauseSound();
            }
        }

        public void OnGameResumed()
        {
            if (_soundModule != null) // hero check is done in activation
            {
                _soundModule.TryResumeSound();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Every dynamics event kind is forwarded through the dynamics module, which adds the
        /// handlers only when its Dynamics component exists.
        /// </summary>
        private void RegisterToDynamicsEvents()
        {
            if (_dynamicsModule != null)
            {
                _dynamicsModule.RegisterToCollisionEvent(HandleDynamicsCollisionEvent);
                _dynamicsModule.RegisterToAeroEvent(HandleDynamicsAeroEvent);
                _dynamicsModule.RegisterToAxleEvent(HandleDynamicsAxleEvent);
                _dynamicsModule.RegisterToEngineEvent(HandleDynamicsEngineEvent);
                _dynamicsModule.RegisterToGearBoxEvent(HandleDynamicsGearBoxEvent);
            }
        }

        private void UnregisterToDynamicsEvents()
        {
            if (_dynamicsModule != null)
            {
                _dynamicsModule.UnregisterToCollisionEvent(HandleDynamicsCollisionEvent);
                _dynamicsModule.UnregisterToAeroEvent(HandleDynamicsAeroEvent);
                _dynamicsModule.UnregisterToAxleEvent(HandleDynamicsAxleEvent);
                _dynamicsModule.UnregisterToEngineEvent(HandleDynamicsEngineEvent);
                _dynamicsModule.UnregisterToGearBoxEvent(HandleDynamicsGearBoxEvent);
            }
        }

        private void InitializeGraphics()
        {
            // Sound is activated only for a hero vehicle that has dynamics and a sound module;
            // other vehicles keep their sound module inactive.
            if (_dynamicsModule != null && _dynamicsModule.HasDynamics && _dynamicsModule.Dynamics.IsHero 
                && _soundModule != null)
            {
                _soundModule.SetActivated(true);
            }
            _vehicleFx?.Initialize(_vehicleActor);
            _hasVibrations = TrySetBundleRoot();
        }

        private bool TrySetBundleRoot()
        {
            _bundledRoot = _vehicleActor.transform.FindChildRecursively("Bundled", false);
            return _bundledRoot != null;
        }

        /// <summary>
        /// Returns false, and leaves the root untouched, when the Bundled root was not found or
        /// there is no dynamics. Pitch goes to the x angle and roll to the z angle, and y is reset
        /// to 0 on each call. Example: pitch 2 and roll -1.5 give local angles (2, 0, -1.5).
        /// </summary>
        private bool TryUpdateVibrations()
        {
            if (!_hasVibrations || _dynamicsModule == null || !_dynamicsModule.HasDynamics)
            {
                return false;
            }
            Drasario.Vehicle.Dynamics dynamics = _dynamicsModule.Dynamics;
            _bundledRoot.localEulerAngles = new Vector3(dynamics.PitchAngleInDeg, 0.0f, dynamics.RollAngleInDeg);
            return true;
        }

        private void OnRaceModeStarted()
        {
            RegisterToDynamicsEvents();
        }

        private void OnRaceModeStopped()
        {
            UnregisterToDynamicsEvents();
        }

        /// <summary>
        /// A race restart clears active effects through ClearFx.
        /// </summary>
        private void OnRaceRestarted()
        {
            ClearFx();
        }

        private void HandleDynamicsCollisionEvent(CollisionEventArgs eventArgs)
        {
            if (_soundModule != null)
            {
                _soundModule.TryHandleCollisionSound(eventArgs);
            }
            if (_vehicleFx != null)
            {
                _vehicleFx.HandleDynamicsCollisionEvent(eventArgs);
            }
        }

        private void HandleDynamicsAeroEvent(AeroEventArgs eventArgs)
        {
            if (_soundModule != null)
            {
                _soundModule.TryHandleAeroSound(eventArgs);
            }
        }

        private void HandleDynamicsAxleEvent(AxleEventArgs axleEventArgs)
        {
            if (_soundModule != null)
            {
                _soundModule.TryHandleAxleSound(axleEventArgs);
            }
        }

        /// <summary>
        /// Engine events feed both the engine sound and the transmission sound.
        /// </summary>
        private void HandleDynamicsEngineEvent(EngineEventArgs eventArgs)
        {
            if (_soundModule != null)
            {
                _soundModule.TryHandleEngineSound(eventArgs);
            }
            if (_soundModule != null)
            {
                _soundModule.TryHandleTransmissionSound(eventArgs);
            }
        }

        private void HandleDynamicsGearBoxEvent(GearBoxEventArgs eventArgs)
        {
            if (_soundModule != null)
            {
                _soundModule.TryHandleGearBoxSound(eventArgs);
            }
        }
        #endregion
    }
}

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Holds a fade timer and a fade duration for ghost display, and zeroes the timer on each race
    /// restart.
    /// </summary>
    public class VehicleActorGhostModule : IVehicleActorGhostModule
    {
        #region Properties
        public float FadeTimer => _fadeTimer;
        public float FadeTime => _fadeTime;
        #endregion
        #region Members
        private float _fadeTimer;
        /// <summary>
        /// Fade duration defaults to 1 and has no setter here.
        /// </summary>
        private float _fadeTime = 1f;
        private VehicleActor _vehicleActor;
        #endregion

        #region Constructor
        public VehicleActorGhostModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
        }
        #endregion
        #region Destructor
        /// <summary>
        /// Reads the race module through _vehicleActor before clearing it, so it must run while the
        /// actor reference is still set.
        /// </summary>
        public override void Delete()
        {
            IVehicleActorRaceModule raceModule = _vehicleActor.RaceModule;
            if (raceModule != null)
            {
                raceModule.RaceRestartedEvent -= OnRaceRestarted;
            }
            _vehicleActor = null;
        }
        #endregion
        #region Public Methods
        public override void Initialize()
        {
            IVehicleActorRaceModule raceModule = _vehicleActor.RaceModule;
            if (raceModule != null)
            {
                raceModule.RaceRestartedEvent += OnRaceRestarted;
            }
        }

        public override void Deactivate()
        {
        }

        public override void Activate()
        {
        }

        /// <summary>
        /// The base state is reset first, then the fade timer goes back to 0.
        /// </summary>
        public override void Reset()
        {
            // clear values
            base.Reset();
            _fadeTimer = 0.0f;
        }

        public override void UpdateGhostitude()
        {
        }

        private void OnRaceRestarted()
        {
            Reset();
        }
        #endregion
    }
}

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Owns this vehicle's DynamicsClientPlayer, which links its Dynamics to multiplayer sync, and
    /// keeps message subscription and singleton registration in step with it.
    /// </summary>
    public class VehicleActorNetworkModule : IVehicleActorNetworkModule
    {
        #region Properties
        /// <summary>
        /// Assigning tears down the previous player (unsubscribing it and disposing it through the
        /// singleton) before taking the new one, which is then subscribed and added. Assigning null
        /// only tears down.
        /// </summary>
        public override DynamicsClientPlayer DynamicsClientPlayer 
        { 
            get => _dynamicsClientPlayer;
            internal set
            {
                if (_dynamicsClientPlayer != null)
                {
                    _dynamicsClientPlayer.ReceiveMessageHandler -= HandleNetworkClientPlayerEvent;   
                    SyncMultiplayerSingleton.Instance.TryDisposeClientPlayer(_dynamicsClientPlayer);
                }

                _dynamicsClientPlayer = value;

                if (_dynamicsClientPlayer != null)
                {
                    _dynamicsClientPlayer.ReceiveMessageHandler += HandleNetworkClientPlayerEvent;
                    SyncMultiplayerSingleton.Instance.TryAddClientPlayer(_dynamicsClientPlayer);
                }
            }
        }
        /// <summary>
        /// False when no client player exists.
        /// </summary>
        public override bool IsControlledRemotely => _dynamicsClientPlayer != null && _dynamicsClientPlayer.IsControlledRemotely();
        #endregion
        #region Members
        private DynamicsClientPlayer _dynamicsClientPlayer;
        #endregion

        #region Constructor
        public VehicleActorNetworkModule()
        {
        }
        #endregion
        #region Destructor
        /// <summary>
        /// DisposeClientPlayer runs after base.Delete and removes the player through the property
        /// setter.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            DisposeClientPlayer();
        }
        #endregion
        #region Public Methods
        public override void Deactivate()
        {
        }

        public override void Activate()
        {
        }

        /// <summary>
        /// Builds a player from the parameters' PlayerId and IsLocal flag; any existing player is
        /// disposed by the setter before being replaced.
        /// </summary>
        public override void Initialize(NetworkInitializationParameters networkInitializationParameters, Drasario.Vehicle.Dynamics dynamics)
        {
            DynamicsClientPlayer = new DynamicsClientPlayer(networkInitializationParameters.PlayerId, networkInitializationParameters.IsLocal, dynamics);
        }
        #endregion
        #region Private Methods
        void HandleNetworkClientPlayerEvent(object sender, ClientPlayerMessage message)
        {
        }
        public void DisposeClientPlayer()
        {
            DynamicsClientPlayer = null;
        }

        /// <summary>
        /// No-op when no client player is set.
        /// </summary>
        public void SetSimulationLocally(bool isSimulatedLocally)
        {
            if (DynamicsClientPlayer != null)
            {
                DynamicsClientPlayer.SetSimulationLocally(isSimulatedLocally);
            }
        }
        #endregion
    }
}

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Defers its setup until the actor's builder reports that creation is complete.
    /// </summary>
    public class VehicleActorPartOpenersModule : IActorModule, IDeletable
    {
        #region Members
        VehicleActor _vehicleActor;
        #endregion

        #region Constructor
        public VehicleActorPartOpenersModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;
            // The actor's Builder must exist at construction time, since the subscription is made
            // here.
            _vehicleActor.Builder.CreationCompletedEvent += OnCreationCompleted;
        }
        #endregion
        #region Destructor
        /// <summary>
        /// Unsubscribes only while the actor reference is still set, so a second Delete does
        /// nothing.
        /// </summary>
        public void Delete()
        {
            if (_vehicleActor != null)
            {
                _vehicleActor.Builder.CreationCompletedEvent -= OnCreationCompleted;
            }

            _vehicleActor = null;
        }
        #endregion

        public void Deactivate()
        {
        }

        public void Activate()
        {
        }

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
        /// Runs setup once the builder reports creation complete; the vehicle passed in is not
        /// used.
        /// </summary>
        private void OnCreationCompleted(IVehicleActor vehicleActor)
        {
            Initialize();
        }
        private void Initialize()
        {
        }
    }
}
