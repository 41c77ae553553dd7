/*
 * Drives a vehicle's FMOD sound events. The constructor creates eight event objects and lists them
 * for the per-frame Update. Initialize reads the SFX quality and fills the collision-material
 * table. It then resolves each enabled event's path, choosing player or opponent data and
 * preferring an alternate path when one exists, creates the events and starts them. TryHandle
 * methods receive event args from the vehicle and forward them to the matching event. _isActivated
 * gates starts, handles, pause and resume but not stops, and Delete stops everything before
 * releasing the events.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Game;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Audio;
using Drasario.Racing.Catalogs.Audio;
using Drasario.Racing.Controller;
using Drasario.Racing.Quality;
using FMOD.Studio;
using FMODUnity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Drasario.Vehicle;
using Drasario.Racing.Racer;

namespace Drasario.Racing.Actor.VehicleActor
{
    public sealed class VehicleActorSoundsModule : IVehicleActorSoundsModule
    {
        #region private variables
        /// <summary>
        /// The IDictionary that defines every materials with their SFX asset (mostly collide sounds).
        /// </summary>
        private Dictionary<Guid, CollisionMaterialSound> _materialSounds = new Dictionary<Guid, CollisionMaterialSound>();

        /// <summary>
        /// Used by Initialize for the build parameters, the quality module, the vehicle description
        /// and the Transform and Rigidbody components.
        /// </summary>
        private VehicleActor _vehicleActor;
        // System that handle the SFX based on the SFX Level.
        private VehicleSFXQuality _sfxQuality;

        /// <summary>
        /// A set of default events by categories.
        /// </summary>
        private VehicleCommonSoundEventSettings _vehicleCommonSoundEventSettings;
        /// <summary>
        /// Alternate event paths keyed by common event type. The first path listed for a type wins.
        /// The field stays null when the vehicle has no alternates, which is why every lookup is
        /// guarded by hasAlternateEventPaths.
        /// </summary>
        private Dictionary<VehicleAudioCommonEventType, string> _alternateVehicleCommonEvents;

        /// <summary>
        /// Vehicle Engine Sounds.
        /// What sound corresponds to the engine behaviour.
        /// </summary>
        private EngineSoundEvent _engineSoundEvent;

        /// <summary>
        /// SFX to play when the vehicle is changing gear.
        /// </summary>
        private GearboxSoundEvent _gearboxSoundEvent;

        /// <summary>
        /// Function that handle the transmission whine sounds.
        /// </summary>
        private TransmissionWhineSoundEvent _transmissionSoundEvent;

        /// <summary>
        /// Function that handle the rolling sounds.
        /// </summary>
        private RollingsoundEvent _rollingSoundEvent;

        /// <summary>
        /// Function that handle the aero sounds.
        /// </summary>
        private AeroSoundEvent _aeroSoundEvent;

        /// <summary>
        /// Function that handle skidding surfaces.
        /// </summary>
        private SkidsSoundEvent _skidsSoundEvent;

        /// <summary>
        /// Function that handle vehicle and collision object hit.
        /// </summary>
        private CollisionHitSoundEvent _collisionHitSoundEvent;

        /// <summary>
        /// Function that handle vehicle and collision object scratching.
        /// </summary>
        private CollisionSlideSoundEvent _collisionSlideSoundEvent;

        /// <summary>
        /// Value of Time.frameCount when _groundMaterial was last resolved. Repeated lookups in the
        /// same frame reuse the cached result.
        /// </summary>
        private int _groundMaterialLastFrame;
        /// <summary>
        /// Keeps its previous value whenever a lookup fails, so a failed resolve returns the last
        /// known ground material, or Default before any succeeds.
        /// </summary>
        private CollisionMaterialSound _groundMaterial = CollisionMaterialSound.Default;

        /// <summary>
        /// Holds the same eight objects as the event fields. It exists only so Update can iterate
        /// over them.
        /// </summary>
        private List<IVehicleSoundEvent> _updatableSoundEvents;
        /// <summary>
        /// Starts true, so the TryStartSound at the end of Initialize can start events before any
        /// Activate call.
        /// </summary>
        private bool _isActivated = true;
        #endregion

        /// <summary>
        /// The events are only constructed here. Their FMOD events are created later in Initialize
        /// through TryCreateEvent, and only for categories the quality enables.
        /// </summary>
        public VehicleActorSoundsModule(VehicleActor vehicleActor)
        {
            _vehicleActor = vehicleActor;

            _vehicleCommonSoundEventSettings = AudioManagerFMOD.Instance.VehicleCommonSoundEventSettings;

            _engineSoundEvent = new EngineSoundEvent();
            _gearboxSoundEvent = new GearboxSoundEvent();
            _transmissionSoundEvent = new TransmissionWhineSoundEvent();
            _rollingSoundEvent = new RollingsoundEvent();
            _aeroSoundEvent = new AeroSoundEvent();
            _skidsSoundEvent = new SkidsSoundEvent();
            _collisionHitSoundEvent = new CollisionHitSoundEvent();
            _collisionSlideSoundEvent = new CollisionSlideSoundEvent();

            _updatableSoundEvents = new List<IVehicleSoundEvent>()
            {
                _engineSoundEvent,
                _gearboxSoundEvent,
                _transmissionSoundEvent,
                _rollingSoundEvent,
                _aeroSoundEvent,
                _skidsSoundEvent,
                _collisionHitSoundEvent,
                _collisionSlideSoundEvent
            };
        }

        /// <summary>
        /// Sounds are stopped first, while the event objects still exist, because TryStopSound
        /// dereferences every event field. Each event is deleted before its field is nulled.
        /// </summary>
        public override void Delete()
        {
            TryStopSound();

            _vehicleActor = null;
            _vehicleCommonSoundEventSettings = null;

            // The dictionary exists only when Initialize found alternate paths.
            if (_alternateVehicleCommonEvents != null)
            {
                _alternateVehicleCommonEvents.Clear();
                _alternateVehicleCommonEvents = null;
            }

            _engineSoundEvent.Delete();
            _engineSoundEvent = null;

            _gearboxSoundEvent.Delete();
            _gearboxSoundEvent = null;

            _transmissionSoundEvent.Delete();
            _transmissionSoundEvent = null;

            _rollingSoundEvent.Delete();
            _rollingSoundEvent = null;

            _aeroSoundEvent.Delete();
            _aeroSoundEvent = null;

            _skidsSoundEvent.Delete();
            _skidsSoundEvent = null;

            _collisionHitSoundEvent.Delete();
            _collisionHitSoundEvent = null;

            _collisionSlideSoundEvent.Delete();
            _collisionSlideSoundEvent = null;

            // The material table is cleared but kept, unlike the other collections.
            _materialSounds?.Clear();
            _sfxQuality = null;

            if(_updatableSoundEvents != null)
            {
                _updatableSoundEvents.Clear();
                _updatableSoundEvents = null;
            }
        }

        public override void Deactivate()
        {
            SetActivated(false);
        }

        public override void Activate()
        {
            SetActivated(true);
        }

        /// <summary>
        /// Activating only sets the flag and restarts nothing. Sounds come back through a later
        /// TryStart or TryHandle call. Deactivating stops every sound first, which works because
        /// the stop methods ignore the flag.
        /// </summary>
        public override void SetActivated(bool isActivated)
        {
            if (isActivated)
            {
                _isActivated = isActivated;
                return;
            }

            TryStopSound();

            _isActivated = isActivated;
        }

        public override void Initialize()
        {
            // A racer counts as the player only when the build parameters are
            // VehicleActorBuildParameters and the RacerData is PlayerRacerData. Any other case
            // uses the opponent engine and alternate paths.
            var vehicleActorBuildParameters = _vehicleActor.Builder.BuildRequest.BuildParameters as VehicleActorBuildParameters;
            var isPlayer = vehicleActorBuildParameters != null && vehicleActorBuildParameters.RacerData is PlayerRacerData;

            _sfxQuality = _vehicleActor.QualityModule.SFXQuality;

            // Without a quality object, no event is created and nothing is started.
            if (_sfxQuality == null)
            {
                IDrasarioLogger.LogError<RacingTags.AudioTag>("No _sfxQuality found");
                return;
            }

            //Don't need to set up some module stuff if the quality dosen't use them
            if (!_sfxQuality.EnableSFX)
            {
                return;
            }

            if (_sfxQuality.MaterialSoundSettings != null)
            {
                // Passed by ref, so the settings may fill the dictionary or replace it.
                _sfxQuality.MaterialSoundSettings.PopulateMaterials(ref _materialSounds);
            }
            else
            {
                // Initialization continues without materials. Collision and ground lookups then
                // find nothing, and the ground material stays Default.
                IDrasarioLogger.LogError<RacingTags.AudioTag>("No _sfxQuality.MaterialSoundSettings found");
            }

            var vehicleAudio = _vehicleActor.VehicleModel.VehicleDescription.VehicleAudio;
            // Player and opponent alternates come from separate lists. A null or empty list counts
            // as no alternates.
            var alternateEventPaths = isPlayer ? vehicleAudio.AlternateEventPaths : vehicleAudio.OpponentAlternateEventPaths;
            var hasAlternateEventPaths = alternateEventPaths != null && alternateEventPaths.Count > 0;

            if (hasAlternateEventPaths)
            {
                _alternateVehicleCommonEvents = new Dictionary<VehicleAudioCommonEventType, string>(alternateEventPaths.Count);

                foreach (var eventPath in alternateEventPaths)
                {
                    // Duplicate types are skipped. If two entries map GEARBOX, the first entry's
                    // EventRef is used.
                    if (_alternateVehicleCommonEvents.ContainsKey(eventPath.CommonEventType) == false)
                    {
                        _alternateVehicleCommonEvents.Add(eventPath.CommonEventType, eventPath.EventRef);
                    }
                }
            }

            // The Transform and Rigidbody are handed to every event along with the doppler
            // settings read just below.
            var t = _vehicleActor.GetComponent<Transform>();
            var rb = _vehicleActor.GetComponent<Rigidbody>();
            var audioManagerFMOD = AudioManagerFMOD.Instance;
            // Doppler settings are read from the same singleton that supplied
            // _vehicleCommonSoundEventSettings.
            var eventSettings = audioManagerFMOD.VehicleCommonSoundEventSettings;
            var useDopplerEffect = eventSettings.UseDopplerEffect;
            var dopplerAverageFrameCount = eventSettings.DopplerAverageFrameCount;

            if (_sfxQuality.EngineSFX)
            {
                // The engine path comes from the vehicle itself, player or opponent, and has no
                // common default or alternate override.
                var eventRef = isPlayer ? vehicleAudio.EngineEventPath : vehicleAudio.OpponentEngineEventPath;
                _engineSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.GearboxSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.GearboxEventPath;

                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.GEARBOX, out var alternateCommonEventRef))
                    {
                        eventRef = alternateCommonEventRef;
                    }
                }

                _gearboxSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.TransmissionSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.TransmissionEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.TRANSMISSION, out var alternateCommonEventRef))
                    {
                        eventRef = alternateCommonEventRef;
                    }
                }

                _transmissionSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.RollingSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.RollingEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.ROLLING, out var alternateCommonEventRef))
                    {
                        eventRef = alternateCommonEventRef;
                    }
                }

                _rollingSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.AeroSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.AeroEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.AERO, out var alternateCommonEventRef))
                    {
                        eventRef = alternateCommonEventRef;
                    }
                }

                _aeroSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.SkidsSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.SkidsEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.SKIDS, out var alternateCommonEventRef))
                    {
                        eventRef = alternateCommonEventRef;
                    }
                }

                _skidsSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.HitCollisionsSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.CollisionHitEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.COLLISION_HIT, out var alternateCommonEventRef))
                    {
                        IDrasarioLogger.Log<RacingTags.AudioTag>("Use alt hit collision");
                        eventRef = alternateCommonEventRef;
                    }
                }

                _collisionHitSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
            }

            if (_sfxQuality.FrictionCollisionsSFX)
            {
                var eventRef = _vehicleCommonSoundEventSettings.CollisionSlideEventPath;
                if (hasAlternateEventPaths)
                {
                    if (_alternateVehicleCommonEvents.TryGetValue(VehicleAudioCommonEventType.COLLISION_SLIDE, out var alternateCommonEventRef))
                    {
                        IDrasarioLogger.Log<RacingTags.AudioTag>("Use alt slide collision");
                        eventRef = alternateCommonEventRef;
                    }
                }

                // Only the slide event is skipped when the resolved path is null, empty or
                // whitespace.
                if (string.IsNullOrWhiteSpace(eventRef) == false)
                {
                    _collisionSlideSoundEvent.TryCreateEvent(eventRef, t, rb, useDopplerEffect, dopplerAverageFrameCount);
                }
            }

            // Starts every created event once setup is done, subject to _isActivated.
            TryStartSound();
        }

        /// <summary>
        /// The non-short-circuit &amp;= runs every start even after one fails.
        /// TryStartSuspensionBumpSound always returns false, so the combined result is always
        /// false.
        /// </summary>
        public override bool TryStartSound()
        {
            var success = true;

            success &= TryStartAeroSound();
            success &= TryStartEngineSound();
            success &= TryStartGearBoxSound();
            success &= TryStartTransmissionSound();
            success &= TryStartRollingSound();
            success &= TryStartSkidSound();
            success &= TryStartSuspensionBumpSound();
            // Collision sound do not need to start, since it's play or not with TryHandleCollision

            return success;
        }

        /// <summary>
        /// Includes the collision events, which TryStartSound leaves out, and runs regardless of
        /// _isActivated. TryStopSuspensionBumpSound returns false, so this result is always false
        /// as well.
        /// </summary>
        public override bool TryStopSound()
        {
            var success = true;

            success &= TryStopAeroSound();
            success &= TryStopCollisionSound();
            success &= TryStopEngineSound();
            success &= TryStopGearBoxSound();
            success &= TryStopTransmissionSound();
            success &= TryStopRollingSound();
            success &= TryStopSkidSound();
            success &= TryStopSuspensionBumpSound();

            return success;
        }

        /// <summary>
        /// Pauses all eight events, including both collision events.
        /// </summary>
        public override bool TryPauseSound()
        {
            var success = true;

            if (!_isActivated)
            {
                return false;
            }

            success &= _aeroSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _collisionHitSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _collisionSlideSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _engineSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _gearboxSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _transmissionSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _rollingSoundEvent.EventHandler.TrySetPausedState(true);
            success &= _skidsSoundEvent.EventHandler.TrySetPausedState(true);

            return success;
        }

        /// <summary>
        /// Resumes six events. The two collision events paused by TryPauseSound are not resumed
        /// here.
        /// </summary>
        public override bool TryResumeSound()
        {
            var success = true;

            if (_isActivated == false)
            {
                return false;
            }

            success &= _aeroSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _engineSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _gearboxSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _transmissionSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _rollingSoundEvent.EventHandler.TrySetPausedState(false);
            success &= _skidsSoundEvent.EventHandler.TrySetPausedState(false);

            return success;
        }

        public override bool TryRestartSound()
        {
            // While the engine is not handled by the SFX system, this function does nothing
            return true;
        }

        public void Update(float deltaTime)
        {
            // The list is null after Delete, so late Update calls do nothing.
            if (_updatableSoundEvents == null)
            {
                return;
            }
            
            foreach (var soundEvent in _updatableSoundEvents)
            {
                soundEvent?.Update(deltaTime);
            }
        }

        #region Aero
        public override bool TryStartAeroSound()
        {
            if (_isActivated == false)
            {
                return false;
            }

            return _aeroSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopAeroSound()
        {
            return _aeroSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        /// <summary>
        /// Forwards the aero args to the aero event, which decides how to drive its sound.
        /// </summary>
        public override bool TryHandleAeroSound(AeroEventArgs eventArgs)
        {
            if (!_isActivated)
            {
                return false;
            }

            return _aeroSoundEvent.TryHandleAeroSound(eventArgs);
        }
        #endregion

        #region Collision
        /// <summary>
        /// The &amp;&amp; short-circuits, so the slide event starts only if the hit event's start
        /// returned true.
        /// </summary>
        public override bool TryStartCollisionSound()
        {
            return _collisionHitSoundEvent.EventHandler.TryStartIfNotAlreadyStarted()
                && _collisionSlideSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        /// <summary>
        /// The slide event is stopped only when stopping the hit event returned true.
        /// </summary>
        public override bool TryStopCollisionSound()
        {
            return _collisionHitSoundEvent.EventHandler.TryStopIfNotAlreadyStopped()
                && _collisionSlideSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        public override bool TryHandleCollisionSound(CollisionEventArgs eventArgs)
        {
            // _sfxQuality is read below, so this path also relies on Initialize having found a
            // quality object.
            if (!_isActivated)
            {
                return false;
            }

            CollisionMaterialSound sound = null;

            // Material sounds apply only to wall collisions. Other collisions, and GUIDs missing
            // from the table, pass a null sound.
            if (eventArgs.IsCollidingWall)
            {
                _materialSounds.TryGetValue(eventArgs.OtherPhysicsMaterialExtraInfosGuid, out sound);
            }

            // The hit event also receives the minimum time between hit sounds. The &&
            // short-circuits, so the slide event is handled only when hit handling returned true.
            return _collisionHitSoundEvent.TryHandleCollisionsSound(eventArgs, _sfxQuality.MinTimeBetweenHitSound, sound)
                && _collisionSlideSoundEvent.TryHandleCollisionsSound(eventArgs, sound);
        }
        #endregion

        #region Engine
        /// <summary>
        /// Start the EngineEventEmitter
        /// </summary>
        public override bool TryStartEngineSound()
        {
            if (!_isActivated) return false;

            return _engineSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopEngineSound()
        {
            return _engineSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        public override bool TryHandleEngineSound(EngineEventArgs eventArgs)
        {
            if (!_isActivated)
            {
                return false;
            }

            return _engineSoundEvent.TryHandleEngineSound(eventArgs);
        }
        #endregion

        #region Gearbox
        public override bool TryStartGearBoxSound()
        {
            if (!_isActivated) return false;

            return _gearboxSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopGearBoxSound()
        {
            return _gearboxSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        /// <summary>
        /// After a successful handle, the gearbox event is started if it is not already running. A
        /// failed handle skips the start.
        /// </summary>
        public override bool TryHandleGearBoxSound(GearBoxEventArgs eventArgs)
        {
            if (!_isActivated)
            {
                return false;
            }

            if (!_gearboxSoundEvent.TryHandleGearboxSound(eventArgs))
            {
                return false;
            }

            return TryStartGearBoxSound();
        }
        #endregion

        #region Transmission
        public override bool TryStartTransmissionSound()
        {
            if (!_isActivated) return false;

            return _transmissionSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopTransmissionSound()
        {
            return _transmissionSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        /// <summary>
        /// Works like the gearbox path but takes EngineEventArgs. The transmission event is started
        /// only after a successful handle.
        /// </summary>
        public override bool TryHandleTransmissionSound(EngineEventArgs eventArgs)
        {
            if (!_isActivated)
            {
                return false;
            }

            if (!_transmissionSoundEvent.TryHandleTransmissionSound(eventArgs))
            {
                return false;
            }

            return TryStartTransmissionSound();
        }
        #endregion

        #region Axle
        public override bool TryHandleAxleSound(AxleEventArgs eventArgs)
        {
            if (!_isActivated)
            {
                return false;
            }

            // Invalid axle args count as success, so vehicles without that axle info report no
            // failure.
            if (!eventArgs.IsValid)
            {
                // != 4 wheels motorcycle vehicles may have null axle event args infos
                return true;
            }

            // One ground material per frame is shared by the rolling and skid events.
            var groundMaterialSound = GetHighestPriorityGroundMaterial(eventArgs);
            var isRollingSoundHandled = _rollingSoundEvent.TryHandleRollingSound(eventArgs, groundMaterialSound);
            // Both results are stored before being combined, so the skid event is handled even
            // when rolling handling fails.
            var isSkidSoundHandled = _skidsSoundEvent.TryHandleSkidsSound(eventArgs, groundMaterialSound);

            return isRollingSoundHandled && isSkidSoundHandled;
        }

        public override bool TryStartSkidSound()
        {
            if (!_isActivated) return false;

            return _skidsSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopSkidSound()
        {
            return _skidsSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }

        public override bool TryStartRollingSound()
        {
            if (!_isActivated) return false;

            return _rollingSoundEvent.EventHandler.TryStartIfNotAlreadyStarted();
        }

        public override bool TryStopRollingSound()
        {
            return _rollingSoundEvent.EventHandler.TryStopIfNotAlreadyStopped();
        }
        #endregion

        #region Various
        /// <summary>
        /// Takes the material with the lower Priority value, and the left wheel wins ties. For
        /// example, left Priority 2 against right 5 returns the left material. If either wheel's
        /// GUID is missing from the table, neither the cache nor the frame stamp changes, so the
        /// previous material is returned and the lookup is retried on the next call.
        /// </summary>
        private CollisionMaterialSound GetHighestPriorityGroundMaterial(AxleEventArgs eventArgs)
        {
            // Optimization: don't need to retrieve ground material for each axle, since it's the same for the whole vehicle.
            if (_groundMaterialLastFrame == Time.frameCount)
            {
                return _groundMaterial;
            }

            CollisionMaterialSound leftMaterialSound, rightMaterialSound;
            if (_materialSounds.TryGetValue(eventArgs.LeftWheelPhysicsMaterialExtraInfosBlob.GUID, out leftMaterialSound))
            {
                if (_materialSounds.TryGetValue(eventArgs.RightWheelPhysicsMaterialExtraInfosBlob.GUID, out rightMaterialSound))
                {
                    _groundMaterial = leftMaterialSound.Priority <= rightMaterialSound.Priority ? leftMaterialSound : rightMaterialSound;
                    _groundMaterialLastFrame = Time.frameCount;
                }
            }

            return _groundMaterial;
        }

        /// <summary>
        /// Always false. Because it feeds the TryStartSound aggregate, that result is always false.
        /// </summary>
        public override bool TryStartSuspensionBumpSound()
        {
            return false;
        }

        public override bool TryStopSuspensionBumpSound()
        {
            return false;
        }
        #endregion

        #region Logging
        /// <summary>
        /// Calls to these helpers, argument evaluation included, are removed unless the
        /// DEBUG_VEHICLE_AUDIO symbol is defined.
        /// </summary>
        [Conditional("DEBUG_VEHICLE_AUDIO")]
        private void Log(string message) => Drasario.Common.Logger.Log(GetType().Name, message);

        [Conditional("DEBUG_VEHICLE_AUDIO")]
        private void LogWarning(string message) => Drasario.Common.Logger.LogWarning(GetType().Name, message);
        #endregion
    }
}
