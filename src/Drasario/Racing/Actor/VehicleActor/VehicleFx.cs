/*
 * Drives a vehicle's visual effects: per-wheel effects, wheel dirtiness, and collision particles
 * chosen by the physics material being hit. Initialize reads optional tuning from a settings asset
 * and on/off flags from the actor's quality module. It then builds one WheelFx per wheel of the
 * dynamics and instantiates one collision particle system per material that RaceFxManager maps,
 * parented under the dynamics transform. Each frame UpdateFx advances wheels and dirtiness unless
 * paused, then hands the wheel effects to the haptics manager. Collision events start, retune or
 * stop a single current particle system tracked by its material guid, while pause, respawn, rewind
 * and replay paths share the _pauseUpdate flag and that current system.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs.Haptics;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Dynamics = Drasario.Vehicle.Dynamics;
using Drasario.Racing.Inputs.Haptics;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    [RequireComponent(typeof(VehicleActor))]
    public class VehicleFx : IDeletable, IPausable
    {
        /// <summary>
        /// True unless skidmarks are turned off; OnRewindStartEnd uses it to decide whether a
        /// rewind start clears only skidmarks or everything.
        /// </summary>
        public bool EnableSkidsFx => !_noSkidmarks;

        public bool NoGroundFx { get => _noGroundFx; set => _noGroundFx = value; }
        public bool NoDriftFx { get => _noDriftFx; set => _noDriftFx = value; }
        public bool NoCollisionParticles { get => _noCollisionFx; set => _noCollisionFx = value; }
        public bool NoSkidmarks { get => _noSkidmarks; set => _noSkidmarks = value; }
        public float TransitionDuration { get => _transitionDuration; set => _transitionDuration = value; }

        public bool PauseUpdate => _pauseUpdate;
        public VehicleWheelDirtiness VehicleWheelDirtiness => _vehicleWheelDirtiness;
        public IWheelFxInstanciator WheelFxInstanciator => _wheelFxInstanciator;

        #region Fields
        /// <summary>
        /// A contact is dropped only when it is below both the normal and the tangential minimum.
        /// Tangential speeds from the minimum up to the maximum drive the playback speed range.
        /// </summary>
        private float _collisionMinNormalVelocity = 15f;//in Km/h
        private float _collisionMinTangentialVelocity = 15f;//in Km/h
        private float _collisionMaxTangentialVelocity = 30f;//in Km/h
        /// <summary>
        /// Bounds for main.simulationSpeed of the active collision particle system, chosen from the
        /// contact speed in TryUpdateCollisionParticleSystem.
        /// </summary>
        private float _collisionParticlesMinPlaybackSpeed = 0.7f;
        private float _collisionParticlesMaxPlaybackSpeed = 1.3f;

        /// <summary>
        /// Passed by value to VehicleWheelDirtiness when it is created, so setting
        /// TransitionDuration after Initialize does not reach an existing dirtiness object.
        /// </summary>
        private float _transitionDuration = 1.0f;

        /// <summary>
        /// Opt-out flags; Initialize overwrites them from the quality settings when those exist, so
        /// values set before Initialize can be replaced.
        /// </summary>
        private bool _noGroundFx = false;
        private bool _noDriftFx = false;
        private bool _noCollisionFx = false;
        private bool _noSkidmarks = false;

        /// <summary>
        /// Guid-to-instance map used to pick a system per material; the list holds the same
        /// instances so Delete can destroy their GameObjects.
        /// </summary>
        private Dictionary<Guid, ParticleSystem> _collisionParticleSystemByMaterial = new Dictionary<Guid, ParticleSystem>();
        private List<ParticleSystem> _collisionParticleSystems = new List<ParticleSystem>();

        private VehicleActor _actor = null;
        private Dynamics _dynamics = null;
        /// <summary>
        /// The one collision system currently in use and its material guid;
        /// StopCollisionParticleSystem resets both to null and Guid.Empty together.
        /// </summary>
        private ParticleSystem _collisionParticleSystem = null;
        private Guid _curCollisionMaterialGuid = Guid.Empty;
        /// <summary>
        /// Reused across collision events; each event overwrites its position and orientation
        /// before it is applied to the particle transform.
        /// </summary>
        private Matrix4x4 _collisionLocalMatrix;

        private WheelFx[] _wheelFxArray = null;
        private IWheelFxInstanciator _wheelFxInstanciator = null;

        /// <summary>
        /// _pauseUpdate is set by PauseGame and cleared by ResumeGame; _updateEnabled is fixed once
        /// in Initialize from EnableVFX.
        /// </summary>
        private bool _pauseUpdate = false;
        private bool _updateEnabled = false;
        private VehicleWheelDirtiness _vehicleWheelDirtiness = null;
        #endregion Fields


        #region Life cycle
        /// <summary>
        /// Releases what Initialize created and unsubscribes from respawn and the PauseManager.
        /// Each collection is set to null after release, so a second call skips those steps.
        /// </summary>
        public void Delete()
        {
            if (_actor != null) _actor.Respawned -= OnActorRespawn;
            _actor = null;
            _dynamics = null;

            if (_collisionParticleSystemByMaterial != null)
            {
                _collisionParticleSystemByMaterial.Clear();
                _collisionParticleSystemByMaterial = null;
            }

            if (_collisionParticleSystems != null)
            {
                foreach (var system in _collisionParticleSystems)
                {
                    // Only the list's instances are destroyed; the map referenced the same
                    // objects, so clearing it above is enough.
                    UnityEngine.Object.Destroy(system.gameObject);
                }

                _collisionParticleSystems.Clear();
                _collisionParticleSystems = null;
            }
            _collisionParticleSystem = null;


            if (_wheelFxArray != null)
            {
                int wheelCount = _wheelFxArray.Length;
                for (int wheelIndex = 0; wheelIndex < wheelCount; ++wheelIndex)
                {
                    if (_wheelFxArray[wheelIndex] != null)
                    {
                        _wheelFxArray[wheelIndex].OnDestroyFx();
                    }
                }
                Array.Clear(_wheelFxArray, 0, wheelCount);
                _wheelFxArray = null;
            }

            if (_vehicleWheelDirtiness != null)
            {
                _vehicleWheelDirtiness.Delete();
                _vehicleWheelDirtiness = null;
            }

            // Runs whether or not Initialize registered this object with the PauseManager.
            UnregisterGameEvents();
        }

        protected void RegisterGameEvents()
        {
            PauseManager.Instance.RegisterPausable(this);
        }

        protected void UnregisterGameEvents()
        {
            PauseManager.Instance.UnregisterPausable(this);
        }

        /// <summary>
        /// Order matters: settings are overridden before dirtiness receives _transitionDuration,
        /// and quality flags are applied before the instanciator decision and before
        /// CreateParticleSystems reads _noCollisionFx. Without dynamics it returns early, leaving
        /// no wheel array, no respawn subscription and no particle systems.
        /// </summary>
        public void Initialize(VehicleActor actor)
        {

            // Override values by the VFX scriptable object if provided
            VehicleFxSettings fxSettings = RaceFxManager.GetVehicleFxSettings();
            if (fxSettings != null)
            {
                OverrideSettings(fxSettings);
            }

            var fxSettingsQuality = actor.QualityModule?.VFXQuality;
            // With no quality module, or EnableVFX false, UpdateFx returns at once every frame and
            // nothing registers for pause events here.
            _updateEnabled = fxSettingsQuality != null && fxSettingsQuality.EnableVFX;
            if (_updateEnabled)
            {
                RegisterGameEvents();
            }

            _actor = actor;
            _dynamics = _actor.DynamicsModule?.Dynamics;
            if(_dynamics == null)
            {
                return;
            }

            // All three particle flags follow the single ParticlesFx setting; skidmarks have their
            // own switch.
            if (fxSettingsQuality != null)
            {
                _noDriftFx          = !fxSettingsQuality.ParticlesFx;
                _noCollisionFx      = !fxSettingsQuality.ParticlesFx;
                _noGroundFx         = !fxSettingsQuality.ParticlesFx;
                _noSkidmarks        = !fxSettingsQuality.SkidmarksFx;
            }


            // The wheel effect instanciator exists only when drift or ground effects are wanted;
            // otherwise WheelFxInstanciator stays null.
            if (!_noDriftFx || !_noGroundFx)
            {
                _wheelFxInstanciator = new WheelFxLazyInstanciator();
            }


            int wheelCount = _dynamics.GetWheelsCount();
            // One WheelFx per wheel index, each given its wheel transform, the dynamics and this
            // owner.
            _wheelFxArray = new WheelFx[wheelCount];
            for (int wheelIndex = 0; wheelIndex < wheelCount; wheelIndex++)
            {
                _wheelFxArray[wheelIndex] = new WheelFx(_dynamics.GetWheelTransform(wheelIndex), _dynamics, wheelIndex, this);
            }

            if(RaceFxManager.GetWheelDirtyTextureEnable())
            {
                _vehicleWheelDirtiness = new VehicleWheelDirtiness(_actor, _dynamics, _transitionDuration);
            }

            _actor.Respawned += OnActorRespawn;//Cannot connect game's event before the vehicle really initializez itself, we wait the end of this function

            CreateParticleSystems();
        }

        /// <summary>
        /// Replaces the built-in defaults with the asset's thresholds, playback range and
        /// transition duration.
        /// </summary>
        private void OverrideSettings(VehicleFxSettings fxSettings)
        {
            _collisionMinNormalVelocity = fxSettings.CollisionMinNormalVelocity;
            _collisionMinTangentialVelocity = fxSettings.CollisionMinTangentialVelocity;
            _collisionMaxTangentialVelocity = fxSettings.CollisionMaxTangentialVelocity;
            _collisionParticlesMinPlaybackSpeed = fxSettings.CollisionParticlesMinPlaybackSpeed;
            _collisionParticlesMaxPlaybackSpeed = fxSettings.CollisionParticlesMaxPlaybackSpeed;
            _transitionDuration = fxSettings.TransitionDuration;
        }

        #endregion Life cycle

        /// <summary>
        /// The haptics update runs even while paused and receives the wheel array, which is null
        /// when Initialize found no dynamics.
        /// </summary>
        public void UpdateFx()
        {
            if (!_updateEnabled) return;

            if (!_pauseUpdate)
            {
                if (_wheelFxArray != null)
                {
                    for (int wheelIndex = 0; wheelIndex < _wheelFxArray.Length; ++wheelIndex)
                    {
                        _wheelFxArray[wheelIndex].UpdateFx();
                    }
                }

                if (_vehicleWheelDirtiness != null)
                {
                    _vehicleWheelDirtiness.Update();
                }
            }

            if (BaseHapticFeedbackManager.HasInstance)
            {
                RacingHapticFeedbackManager.TypedInstance.WheelVibrationUpdate(_wheelFxArray, _actor);
            }
        }

        #region Dynamics collision events

        /// <summary>
        /// Example: the first stay event on material A selects and plays A's system; later events
        /// on A retune it; an Exit on A stops it without clearing, so emitted particles finish. An
        /// event on B while A plays switches to B, while an Exit from B in that case changes
        /// nothing.
        /// </summary>
        public void HandleDynamicsCollisionEvent(CollisionEventArgs collisionEventArgs)
        {
            if (collisionEventArgs.OtherPhysicsMaterialExtraInfosGuid != _curCollisionMaterialGuid)
            {//This is a new collision material
                // An Exit event for a material that is not current is ignored, because there is
                // nothing playing for it to stop.
                if (collisionEventArgs.CollisionType != CollisionType.Exit)
                {//This is a new material and a plain collision
                    TryPlayCollisionParticleSystem(collisionEventArgs);
                }
                else
                {
                    // We know nothing about this material, do nothing
                }
            }
            else
            {//This is the same collision material
                if (collisionEventArgs.CollisionType == CollisionType.Exit)
                {
                    StopCollisionParticleSystem(false);
                }
                else
                {
                    TryUpdateCollisionParticleSystem(collisionEventArgs);
                }
            }
        }
        #endregion Dynamics collision events

        #region WheelFx

        //---------------------------------------------
        public void Enable()
        {
            RegisterGameEvents();
        }
        //---------------------------------------------
        public void Disable()
        {
            UnregisterGameEvents();
        }
        #endregion WheelFx

        #region Particles systems
        /// <summary>
        /// Skipped entirely when collision particles are disabled. Guids already in the map are
        /// skipped, so a second call instantiates nothing new for them.
        /// </summary>
        private void CreateParticleSystems()
        {
            if (_noCollisionFx)
            {
                return;
            }
            var materialFxMap = new Dictionary<Guid, ParticleSystem>();
            RaceFxManager.FillMaterialCollisionFxMap(ref materialFxMap);

            foreach (var element in materialFxMap)
            {
                var collisionGuid = element.Key;
                var collisionParticleSystem = element.Value;
                if (!_collisionParticleSystemByMaterial.ContainsKey(collisionGuid))
                {
                    var particleSystemInstance = CreateCollisionParticleSystem(collisionGuid, collisionParticleSystem);
                    _collisionParticleSystemByMaterial.Add(collisionGuid, particleSystemInstance);
                    _collisionParticleSystems.Add(particleSystemInstance);
                }

            }
        }

        /// <summary>
        /// The instance name gets the material template's text appended, and parenting with
        /// worldPositionStays false keeps the prefab's local transform relative to the vehicle.
        /// </summary>
        private ParticleSystem CreateCollisionParticleSystem(Guid materialGuid, ParticleSystem collisionParticleSystemPrefab)
        {
            if (collisionParticleSystemPrefab == null)
            {
                Debug.LogError("Not supposed to call CreateCollisionParticleSystem with a null prefab !");
            }

            PhysicsMaterialExtraInfosTemplate physicsMaterialExtraInfos = PhysicsMaterialExtraInfosSingleton.Instance.GetPhysicsMaterialExtraInfosTemplate(materialGuid);

            ParticleSystem result = UnityEngine.Object.Instantiate(collisionParticleSystemPrefab);
            result.name = result.name + "_" + physicsMaterialExtraInfos.ToString();
            result.transform.SetParent(_dynamics.transform, false);
            return result;
        }

        /// <summary>
        /// Instantiates the prefab and parents it under the dynamics transform like the collision
        /// systems, without any material-based name.
        /// </summary>
        private ParticleSystem CreateBrokenPartParticleSystem(ParticleSystem brokenPartParticleSystemPrefab)
        {
            if (brokenPartParticleSystemPrefab == null)
            {
                Debug.LogError("Not supposed to call CreateBrokenPartParticleSystem with a null prefab !");
            }

            ParticleSystem result = UnityEngine.Object.Instantiate(brokenPartParticleSystemPrefab);
            result.transform.SetParent(_dynamics.transform, false);
            return result;
        }

        #endregion Particles systems    

        #region Clear
        /// <summary>
        /// A respawn does a full clear: wheel effects, collision particles, and dirtiness back to
        /// default.
        /// </summary>
        private void OnActorRespawn()
        {
            ClearFx();
        }

        /// <summary>
        /// Start with skidmarks on: pause and clear only skidmarks. Start with skidmarks off: pause
        /// and clear everything. End: resume, then clear everything.
        /// </summary>
        private void OnRewindStartEnd(bool started)
        {
            PauseGame(started);
            ClearFx(started && EnableSkidsFx);
        }

        /// <summary>
        /// A replay start pauses and fully clears; its end only resumes.
        /// </summary>
        private void OnReplayStarted(bool started)
        {
            if (started)
            {
                PauseGame();
                ClearFx(false);
            }
            else
            {
                ResumeGame();
            }
        }

        /// <summary>
        /// With onlySkidmarks true the collision particles keep playing; the dirtiness is reset in
        /// both cases. A full clear stops the collision system and removes its live particles.
        /// </summary>
        public void ClearFx(bool onlySkidmarks = false)
        {
            for (int wheelIndex = 0; wheelIndex < _wheelFxArray.Length; ++wheelIndex)
            {
                _wheelFxArray[wheelIndex].ClearFx(onlySkidmarks);
            }

            if (!onlySkidmarks)
            {
                StopCollisionParticleSystem(true);
            }

            if(_vehicleWheelDirtiness != null)
                _vehicleWheelDirtiness.SetDefault();

        }
        #endregion Clear

        #region Pause
        private void PauseGame(bool pause)
        {
            if (pause) { PauseGame(); }
            else { ResumeGame(); }
        }

        /// <summary>
        /// Guarded by _pauseUpdate so repeated pauses do nothing; it also needs the wheel array, so
        /// without dynamics the flag is never set. The collision system is paused and its
        /// GameObject deactivated.
        /// </summary>
        private void PauseGame()
        {
            if (!_pauseUpdate && _wheelFxArray != null)
            {
                for (int wheelIndex = 0; wheelIndex < _wheelFxArray.Length; ++wheelIndex)
                {
                    _wheelFxArray[wheelIndex].PauseGame();
                }

                if (_collisionParticleSystem != null)
                {
                    _collisionParticleSystem.Pause(true);
                    _collisionParticleSystem.gameObject.SetActive(false);
                }

                _pauseUpdate = true;
            }
        }

        /// <summary>
        /// The GameObject is reactivated before Play so the system plays on an active object again.
        /// </summary>
        private void ResumeGame()
        {
            if (_pauseUpdate && _wheelFxArray != null)
            {
                for (int wheelIndex = 0; wheelIndex < _wheelFxArray.Length; ++wheelIndex)
                {
                    _wheelFxArray[wheelIndex].ResumeGame();
                }

                if (_collisionParticleSystem != null)
                {
                    _collisionParticleSystem.gameObject.SetActive(true);
                    _collisionParticleSystem.Play(true);
                }

                _pauseUpdate = false;
            }
        }

        #endregion Pause

        #region IPauseable
        /// <summary>
        /// PauseManager callbacks go through the same guarded pause and resume paths as rewind and
        /// replay.
        /// </summary>
        public void OnGamePaused()
        {
            PauseGame(true);
        }

        public void OnGameResumed()
        {
            PauseGame(false);
        }
        #endregion IPauseable

        #region Fx player managements
        /// <summary>
        /// Tries to update collisionParticleSystem with a new set of parameters. If the collision velocity is not high enough, 
        /// collisionParticleSystem is not updated and false is returned.
        /// </summary>
        private bool TryUpdateCollisionParticleSystem(CollisionEventArgs collisionEventArgs)
        {
            // Example with default thresholds: tangential 10 and normal 20 km/h keeps playing,
            // because the normal speed reaches 15, and the normal branch below sets the speed.
            if (collisionEventArgs.TangentialVelocityInKmph < _collisionMinTangentialVelocity && collisionEventArgs.NormalVelocityInKmph < _collisionMinNormalVelocity)
            {
                StopCollisionParticleSystem(false);
                return false;
            }

            if (_collisionParticleSystem == null)
            {
                //Not supposed to be null there, but let's be carefull !
                return false;
            }

            Vector3 collisionPosition = collisionEventArgs.LocalPosition;
            // Ground contact while the vehicle is near the ground keeps only the vertical offset;
            // orientation and playback speed are left as they were.
            if (collisionEventArgs.IsCollidingGround && !_dynamics.IsFarFromGround)
            {
                collisionPosition.x = 0;
                collisionPosition.z = 0;
                _collisionParticleSystem.transform.localPosition = collisionPosition;
            }
            else
            {
                // Any other contact places the system at the contact point, oriented from the
                // negated tangent with the normal as up.
                _collisionLocalMatrix.SetPosition(collisionPosition);
                _collisionLocalMatrix.SetForward(-collisionEventArgs.LocalTangent, collisionEventArgs.LocalNormal);
                _collisionParticleSystem.transform.SetLocalMatrix(_collisionLocalMatrix);

                var main = _collisionParticleSystem.main;
                // Tangential speed drives the range when it reaches its minimum; otherwise the
                // normal speed is scaled between its minimum and the vehicle's maximum velocity.
                if (collisionEventArgs.TangentialVelocityInKmph >= _collisionMinTangentialVelocity)
                {
                    float velocity = collisionEventArgs.TangentialVelocityInKmph;

                    main.simulationSpeed = Utils.ClampedIntervalLerp(velocity, _collisionMinTangentialVelocity, _collisionMaxTangentialVelocity, _collisionParticlesMinPlaybackSpeed, _collisionParticlesMaxPlaybackSpeed);
                }
                else
                {
                    main.simulationSpeed = Utils.ClampedIntervalLerp(collisionEventArgs.NormalVelocityInKmph, _collisionMinNormalVelocity, _dynamics.MaxVelocityInKmph, _collisionParticlesMinPlaybackSpeed, _collisionParticlesMaxPlaybackSpeed);
                }
            }

            // Play is called only when not playing, so sustained contact does not restart the
            // effect.
            if (!_collisionParticleSystem.isPlaying)
            {
                _collisionParticleSystem.Play(true);
            }

            return true;
        }

        /// <summary>
        /// Tries to find a particleSystem corresponding to the collision material, and play it with the proper settings.
        /// Nothing is played if the passed material is not mapped to an existing particleSystem.
        /// </summary>
        private bool TryPlayCollisionParticleSystem(CollisionEventArgs collisionEventArgs)
        {
            // An unmapped material returns false and leaves the current system and guid untouched.
            Guid newMaterial = collisionEventArgs.OtherPhysicsMaterialExtraInfosGuid;
            if (_collisionParticleSystemByMaterial.ContainsKey(newMaterial))
            {
                // The previous system is stopped without clearing, so its particles fade out.
                StopCollisionParticleSystem(false);

                _collisionParticleSystem = _collisionParticleSystemByMaterial[newMaterial];
                _curCollisionMaterialGuid = newMaterial;

                // If the contact is too slow, TryUpdate stops and forgets the new system, so the
                // next event on this material is handled as a new material again.
                return TryUpdateCollisionParticleSystem(collisionEventArgs);
            }

            return false;
        }

        /// <summary>
        /// When clearing, the GameObject is reactivated first because PauseGame may have
        /// deactivated it. The current system and guid are always reset, even when nothing was
        /// playing.
        /// </summary>
        private void StopCollisionParticleSystem(bool clearParticles)
        {
            if (_collisionParticleSystem != null)
            {
                if (clearParticles)
                {
                    _collisionParticleSystem.gameObject.SetActive(true);
                }
                _collisionParticleSystem.Stop(true);

                if (clearParticles)
                {
                    _collisionParticleSystem.Clear();
                }
            }
            _collisionParticleSystem = null;
            _curCollisionMaterialGuid = Guid.Empty;
        }
        #endregion Fx player managements

    }
}
