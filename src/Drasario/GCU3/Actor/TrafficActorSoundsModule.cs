/*
 * Plays the engine, aero and rolling FMOD events of a traffic vehicle from its traffic dynamics.
 * The constructor finds the dynamics and audio settings. Initialize loads the banks, resolves each
 * event path, creates the events, fills the ground-material table and starts playback. Update then
 * feeds the speed in km/h and the ground material to each event every frame. Activate and
 * Deactivate pause and resume through the _isActivated flag, and Delete stops the sounds and
 * releases everything.
 */
using FMOD.Studio;
using FMODUnity;
using Drasario.Core.Audio.FMOD;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Dynamics;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Audio;
using Drasario.Racing.Catalogs.Audio;
using Drasario.Racing.Quality;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    /// <summary> Adapt to the traffic the <see cref="LocalSoundsModule"/> </summary>
    public sealed class TrafficActorSoundsModule : IActorModule, IInitializationActorModule, IUpdatableActorModule
    {
        #region Fields

        private TrafficActor _actor = null;
        /// <summary>
        /// Stays null if the actor has no TrafficActorDynamicsModule, which leaves Update inert.
        /// </summary>
        private TrafficDynamics _dynamics = null;
        private VehicleSFXQuality _sfxQuality = null;
        /// <summary>
        /// Null when the audio manager's settings are not of this type, because of the "as" cast in
        /// the constructor.
        /// </summary>
        private GCU3VehicleCommonSoundEventSettings _vehicleCommonSoundEventSettings = null;

        /// <remarks> Alternate vehicle common sound event paths do not use a structure to define them for now. We choose to use a dictionary inside this module since the consequences of this change are acceptable. </remarks>
        private Dictionary<VehicleAudioCommonEventType, string> _alternateVehicleCommonEvents = null;
        private TrafficEngineSoundEvent _engineSoundEvent = null;
        private TrafficAeroSoundEvent _aeroSoundEvent = null;
        private TrafficRollingSoundEvent _rollingSoundEvent = null;

        /// <summary>
        /// True only when Initialize started all three events; Update does nothing until then.
        /// </summary>
        private bool _isInitialized = false;
        /// <summary>
        /// Gates start, handle, pause and resume; the stop methods ignore it so sounds can always
        /// be stopped.
        /// </summary>
        private bool _isActivated = true;

        // Collider hit:
        private Dictionary<Guid, CollisionMaterialSound> _materialSounds = new Dictionary<Guid, CollisionMaterialSound>();
        /// <summary>
        /// Scratch output for dictionary lookups, rewritten on every rolling update.
        /// </summary>
        private CollisionMaterialSound _groundMaterial = CollisionMaterialSound.Default;
        private CollisionMaterialSound _defaultGroundMaterial = CollisionMaterialSound.Default;

        #endregion

        #region API

        public TrafficActorSoundsModule(TrafficActor actor)
        {
            _actor = actor;
            // Reads the dynamics once, so a dynamics module added later is not picked up.
            if (actor.TryGetFirstModule(out TrafficActorDynamicsModule trafficActorDynamicsModule))
            {
                _dynamics = trafficActorDynamicsModule.TrafficDynamics;
            }
            _vehicleCommonSoundEventSettings = BaseSceneSingleton<AudioManagerFMOD, SingletonNotAutoCreatable>.Instance.VehicleCommonSoundEventSettings as GCU3VehicleCommonSoundEventSettings;
            _engineSoundEvent = new TrafficEngineSoundEvent();
            _aeroSoundEvent = new TrafficAeroSoundEvent();
            _rollingSoundEvent = new TrafficRollingSoundEvent();
        }

        public void Delete()
        {
            // Stops the sounds first, while the event objects still exist.
            TryStopSound();

            _actor = null;
            _dynamics = null;
            _sfxQuality = null;
            _vehicleCommonSoundEventSettings = null;
            if(_alternateVehicleCommonEvents != null)
            {
                _alternateVehicleCommonEvents.Clear();
                _alternateVehicleCommonEvents = null;
            }

            if (_engineSoundEvent != null)
            {
                _engineSoundEvent.Delete();
                _engineSoundEvent = null;
            }

            if (_aeroSoundEvent != null)
            {
                _aeroSoundEvent.Delete();
                _aeroSoundEvent = null;
            }

            if (_rollingSoundEvent != null)
            {
                _rollingSoundEvent.Delete();
                _rollingSoundEvent = null;
            }

            if(_materialSounds != null)
            {
                _materialSounds.Clear();
                _materialSounds = null;
            }
            _groundMaterial = null;
            _isInitialized = false;
        }

        public void Initialize()
        {
            // When quality settings are missing or SFX is off, nothing is loaded or created and
            // _isInitialized stays false.
            _sfxQuality = _actor.QualityModule.SFXQuality;
            if (_sfxQuality == null || !_sfxQuality.EnableSFX)
            {
                return;
            }

            VehicleAudio vehicleAudio = _actor.VehicleModel.VehicleDescription.VehicleAudio;
            // Common Bank + Vehicle Bank:
            RuntimeManager.LoadBank(_vehicleCommonSoundEventSettings.TrafficBankRef, false);
            RuntimeManager.LoadBank(vehicleAudio.BankPath, false);

            List<VehicleAudioCommonEventPath> alternateEventPaths = vehicleAudio.AlternateEventPaths;
            // An empty or null list means only the common and traffic-type paths are used.
            bool useAlternateEventPaths = alternateEventPaths != null && alternateEventPaths.Count > 0;
            if (useAlternateEventPaths)
            {
                _alternateVehicleCommonEvents = new Dictionary<VehicleAudioCommonEventType, string>(alternateEventPaths.Count);
                foreach (VehicleAudioCommonEventPath alternateEventPath in alternateEventPaths)
                {
                    // When one event type is listed twice, the first entry wins.
                    if (!_alternateVehicleCommonEvents.ContainsKey(alternateEventPath.CommonEventType))
                    {
                        _alternateVehicleCommonEvents.Add(alternateEventPath.CommonEventType, alternateEventPath.EventRef);
                    }
                }
                // A dictionary can have a constant access time but will have a worst access if it contains a lot of entries. Since they are only few alternate event paths, the effect is minor.
            }

            // Events:
            Transform actorTransform = _actor.GetComponent<Transform>();
            Rigidbody actorRigibody = _actor.GetComponent<Rigidbody>();
            bool useDoppler = _vehicleCommonSoundEventSettings.UseDopplerEffect;
            int dopplerAverageFrameCount = _vehicleCommonSoundEventSettings.DopplerAverageFrameCount;
            // The result is ignored; an event this car type does not define is expected to come
            // back null and fall back to the common path below.
            _vehicleCommonSoundEventSettings.TryGetTrafficSounds(_actor.TrafficCarType, out string aeroEvent, out string rollingEvent);

            // Engine:
            string engineEventPath = vehicleAudio.EngineEventPath;
            // A blank engine path leaves the engine event uncreated, and starting it then decides
            // whether initialization counts as successful.
            if (!string.IsNullOrWhiteSpace(engineEventPath))
            {
                _engineSoundEvent.TryCreateEvent(engineEventPath, actorTransform, actorRigibody, useDoppler, dopplerAverageFrameCount);
            }

            // Aero:
            if (aeroEvent == null)
            {
                aeroEvent = _vehicleCommonSoundEventSettings.AeroEventPath;
            }
            // Order of precedence for aero: an alternate path, then the car-type event, then the
            // common aero path. A blank result creates nothing.
            if (useAlternateEventPaths && _alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.AERO, out string alternateAeroEvent))
            {
                aeroEvent = alternateAeroEvent;
            }
            if (!string.IsNullOrWhiteSpace(aeroEvent))
            {
                _aeroSoundEvent.TryCreateEvent(aeroEvent, actorTransform, actorRigibody, useDoppler, dopplerAverageFrameCount);
            }

            // Rolling:
            if (rollingEvent == null)
            {
                // The rolling fallback reads the common rolling event path.
                rollingEvent = _vehicleCommonSoundEventSettings.RollingEventPath;
            }
            // Same precedence as aero: an alternate path overrides both the car-type event and the
            // common rolling path.
            if (useAlternateEventPaths && _alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.ROLLING, out string alternateRollingEvent))
            {
                rollingEvent = alternateRollingEvent;
            }
            if (!string.IsNullOrWhiteSpace(rollingEvent))
            {
                _rollingSoundEvent.TryCreateEvent(rollingEvent, actorTransform, actorRigibody, useDoppler, dopplerAverageFrameCount);
            }

            // Fill material sound for collider hits:
            if (_sfxQuality.MaterialSoundSettings != null)
            {
                // Fills the GUID-to-material table used by GetGroundMaterial; without settings,
                // every lookup falls back to the default material.
                _sfxQuality.MaterialSoundSettings.PopulateMaterials(ref _materialSounds);
            }
            // Initialization succeeds only if all three events start; if any fails, Update stays
            // disabled even though the others may be playing.
            _isInitialized = TryStartSound();
        }

        public void Update(float deltaTime)
        {
            if (!_isInitialized || _dynamics == null)
            {
                return;
            }
            // Both values are sampled once per frame and shared by all three events.
            float velocity = _dynamics.GetLongitudinalVelocityInKmph(true);
            Guid guid = _dynamics.GetGroundMaterial();

            // Engine:
            if (_engineSoundEvent != null)
            {
                // Each event is updated before its parameters are set for this frame.
                _engineSoundEvent.Update(deltaTime);
                TryHandleEngineSound(velocity);
            }

            // Aero:
            if (_aeroSoundEvent != null)
            {
                _aeroSoundEvent.Update(deltaTime);
                TryHandleAeroSound(velocity);
            }

            // Rolling:
            if (_rollingSoundEvent != null)
            {
                _rollingSoundEvent.Update(deltaTime);
                // Rolling is the only event that also receives the ground material.
                TryHandleRollingSound(velocity, guid);
            }
        }

        #endregion

        #region IActorModule (API)

        /// <summary> This function SHOULD NOT BE USED BY OUTSIDE SCRIPTS. All FMOD functionalities provided by this module are intended to work with local agents. Traffic is not one of them. </summary>
        public void Activate()
        {
            SetActivated(true);
        }

        /// <summary> This function SHOULD NOT BE USED BY OUTSIDE SCRIPTS. All FMOD functionalities provided by this module are intended to work with local agents. Traffic is not one of them. </summary>
        public void Deactivate()
        {
            SetActivated(false);
        }

        #endregion
        #region Methods

        public bool TryStartSound()
        {
            bool success = true;
            // The non-short-circuit &= still tries all three events after one fails, and reports
            // false if any of them failed.
            success &= TryStartEngineSound();
            success &= TryStartAeroSound();
            success &= TryStartRollingSound();

            return success;
        }

        /// <summary>
        /// While deactivated it returns false and leaves the events untouched.
        /// </summary>
        public bool TryPauseSound()
        {
            bool success = true;
            if (!_isActivated)
            {
                return false;
            }

            success &= _engineSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _aeroSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _rollingSoundEvent.EventHandler.TrySetPausedState(true);

            return success;
        }

        public bool TryResumeSound()
        {
            bool success = true;
            if (!_isActivated)
            {
                return false;
            }

            success &= _engineSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _aeroSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _rollingSoundEvent.EventHandler.TrySetPausedState(false);

            return success;
        }

        public bool TryStopSound()
        {
            bool success = true;
            success &= TryStopEngineSound();
            success &= TryStopAeroSound();
            success &= TryStopRollingSound();

            return success;
        }

        #endregion

        #region IGameModuleHandler (API)

        public void OnModuleAttached() { }
        public void OnModuleDetached() { }
        public void OnModuleAdded(IActorModule addedModule) { }
        public void OnModuleRemoved(IActorModule removedModule) { }

        #endregion
        #region Internal methods

        /// <summary>
        /// The order matters because pause and resume return early while _isActivated is false. The
        /// flag is raised before resuming, and cleared only after pausing.
        /// </summary>
        private void SetActivated(bool isActivated)
        {
            if (isActivated)
            {
                _isActivated = isActivated;
                TryResumeSound();
            }
            else
            {
                TryPauseSound();
                _isActivated = isActivated;
            }
        }

        #endregion
        #region Engine methods

        public bool TryStartEngineSound()
        {
            if (!_isActivated)
            {
                return false;
            }

            return _engineSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public bool TryStopEngineSound()
        {
            // Stops with a fade-out and does not check activation, so Delete can stop sounds of a
            // deactivated module.
            return _engineSoundEvent.EventHandler.TryStopIfNotAlreadyStopped(STOP_MODE.ALLOWFADEOUT);
        }

        public bool TryHandleEngineSound(float velocity)
        {
            if (!_isActivated)
            {
                return false;
            }

            return _engineSoundEvent.TryHandleEngineSound(velocity);
        }

        #endregion
        #region Aero methods

        public bool TryStartAeroSound()
        {
            if (!_isActivated)
            {
                return false;
            }
            return _aeroSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public bool TryStopAeroSound()
        {
            return _aeroSoundEvent.EventHandler.TryStopIfNotAlreadyStopped(STOP_MODE.ALLOWFADEOUT);
        }

        public bool TryHandleAeroSound(float velocity)
        {
            if (!_isActivated)
            {
                return false;
            }
            return _aeroSoundEvent.TryHandleAeroSound(velocity);
        }

        #endregion
        #region Rolling methods

        public bool TryStartRollingSound()
        {
            if (!_isActivated)
            {
                return false;
            }

            return _rollingSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public bool TryStopRollingSound()
        {
            return _rollingSoundEvent.EventHandler.TryStopIfNotAlreadyStopped(STOP_MODE.ALLOWFADEOUT);
        }

        public bool TryHandleRollingSound(float velocity, Guid groundGuid)
        {
            if (!_isActivated)
            {
                return false;
            }

            // A ground GUID that is not in the table falls back to the default material.
            return _rollingSoundEvent.TryHandleRollingSound(velocity, GetGroundMaterial(groundGuid));
        }

        /// <summary> Returns the collision material of the wheel that is currently in contact with the ground. Returns null if it is not found. </summary>
        private CollisionMaterialSound GetGroundMaterial(Guid groundGuid)
        {
            // On a miss TryGetValue overwrites _groundMaterial with null and the default material
            // is returned; after Delete the table is null and the default is returned too.
            if (_materialSounds != null && _materialSounds.TryGetValue(groundGuid, out _groundMaterial))
            {
                return _groundMaterial;
            }

            return _defaultGroundMaterial;
        }

        #endregion
    }
}
