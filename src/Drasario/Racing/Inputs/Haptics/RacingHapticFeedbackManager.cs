/*
 * Plays gamepad haptic feedback for the player's vehicle during a race, both for wheel contact
 * with the ground and for collisions. Game mode start and stop events capture and release the race
 * mode, the player actor, its dynamics module (whose collision event drives collision feedback)
 * and an optional rewind module. Wheel feedback is looked up by ground material GUID and throttled
 * by a single shared timestamp. Quality settings can switch each feedback kind off. Each Update
 * clears the list of collisions already handled and sets haptics enablement from gamepad presence.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Inputs.Haptics;
using Drasario.Core.Platforms;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Quality;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Inputs.Haptics
{
    public class RacingHapticFeedbackManager : BaseHapticFeedbackManager
    {
        [SerializeField]
        private RacingHapticFeedbackConfiguration _config;

        /// <summary>
        /// Time.time of the last wheel vibration. One value is shared by all wheels and materials,
        /// so there is at most one wheel vibration per interval.
        /// </summary>
        private float _lastVibrationTime;

        private RacingHapticFeedback _collisionHaptic;

        /// <summary>
        /// Keyed by ground material GUID. It is filled from the configuration in Init.
        /// </summary>
        private Dictionary<Guid, RacingHapticFeedback> _hapticFeedbacksDictionary = new Dictionary<Guid, RacingHapticFeedback>();
        /// <summary>
        /// Collisions received since the last Update, used to skip repeated collision events.
        /// </summary>
        private List<CollisionEventArgs> _currentCollisions = new List<CollisionEventArgs>(64);

        /// <summary>
        /// Wheel updates for any actor other than this one are ignored.
        /// </summary>
        private IVehicleActor _actor;
        private IVehicleActorDynamicsModule _playerDynamicsModule;

        private RaceMode _raceMode;
        private RaceModeRecordModule _rewindModule;
        private bool _isRewinding;
        /// <summary>
        /// When this is null, every feedback kind is allowed and no minimum period applies.
        /// </summary>
        private VehicleHapticsQuality _hapticsQuality;

        /// <summary>
        /// Returns null if the shared instance is a different manager type.
        /// </summary>
        public static RacingHapticFeedbackManager TypedInstance
        {
            get
            {
                return Instance as RacingHapticFeedbackManager;
            }
        }

        protected override void Start()
        {
            base.Start();

            if (GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            }
        }

        protected override void OnDestroy()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            // Releases the race, rewind and collision subscriptions, even when no game mode
            // stopped event arrived.
            OnGameModeStopped(null);

            if (_hapticFeedbacksDictionary != null)
            {
                _hapticFeedbacksDictionary.Clear();
                _hapticFeedbacksDictionary = null;
            }

            if (QualityManager.HasInstance)
            {
                QualityManager.Instance.TagsChanged -= RefreshQuality;
            }

            _hapticsQuality = null;

            base.OnDestroy();
        }

        protected void Update()
        {
            // Clearing the list here limits duplicate detection to collisions received since the
            // previous Update.
            _currentCollisions.Clear();

            CheckGamepad();
        }

        public void WheelVibrationUpdate(WheelFx[] wheels, IVehicleActor actor)
        {
            if (_raceMode != null &&
               actor == _actor &&
               _raceMode.IsRaceStarted &&
               AreHapticsSupported &&
               AreHapticsEnabled &&
               (_hapticsQuality == null || _hapticsQuality.EnableWheelGroundHaptics))
            {
                if (!IsPaused)
                {
                    if (!AreHapticsInitialized)
                    {
                        IDrasarioLogger.LogWarning<Core.CoreTags.Inputs.Haptics>("Failed to trigger vibration: haptic feedbacks are not initialized");

                        return;
                    }

                    // The speed is truncated to whole km/h before Abs, so a converted value of
                    // -45.7 becomes 45.
                    int longitudinalVelocityInKmph = Mathf.Abs((int)(_playerDynamicsModule.Dynamics.LongitudinalVelocity * Constants.MpsToKmph));
                    float now = Time.time;
                    float timeDelta = now - _lastVibrationTime;

                    // With no quality set, the lifted comparison against null is false and no
                    // minimum period is enforced.
                    if (timeDelta <= _hapticsQuality?.MinimumWheelGroundHapticsPeriod)
                    {
                        return;
                    }

                    // Only the first wheel that qualifies plays, and then the method returns, so
                    // one call produces at most one vibration.
                    foreach (WheelFx wheel in wheels)
                    {
                        Guid guid = wheel.GetMaterialGUID();
                        if (_hapticFeedbacksDictionary.TryGetValue(guid, out RacingHapticFeedback hapticFeedback))
                        {
                            if (longitudinalVelocityInKmph > hapticFeedback.TriggerMinVelocity)
                            {
                                // The curve gives the minimum time gap for this speed. For
                                // example, if it yields 0.2 at 45 km/h, the wheel vibrates only
                                // once more than 0.2 s have passed since the last vibration.
                                float requiredTime = hapticFeedback.IntensityCurve.Evaluate(longitudinalVelocityInKmph);
                                if (timeDelta > requiredTime)
                                {
                                    PlayOneShotFeedback(hapticFeedback.Type);
                                    _lastVibrationTime = now;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        protected override void Init()
        {
            base.Init();
            
            // Depends on the serialized _config being assigned.
            GenerateHapticFeedbacksDictionary(_config.HapticFeedbacks);
            _collisionHaptic = _config.CollisionHaptic;

            if (QualityManager.Instance != null)
            {
                QualityManager.Instance.TagsChanged += RefreshQuality;
            }
            else
            {
                // If QualityManager is not loaded yet, subscription waits until it loads. Quality
                // is read for the first time when a race starts.
                QualityManager.ManagerLoaded += OnQualityManagerLoaded;
            }
        }

        private void RefreshQuality()
        {
            _hapticsQuality = QualityManager.GetQuality<VehicleHapticsQuality>();
            IDrasarioLogger.LogDebug<Core.CoreTags.Inputs.Haptics>($"Quality refreshed : {_hapticsQuality} is the new one.");
        }

        protected override bool CheckHapticFeedbackSupport()
        {
            return IsHapticFeedbackSupported(_config);
        }

        private void CheckGamepad()
        {
            // Enablement follows gamepad presence each frame and is restored to the saved state
            // when the gamepad condition ends, unless a rewind is playing. Any other change to
            // AreHapticsEnabled is overwritten on the next Update.
            if (DeviceHelper.IsGamePadConnected())
            {
                // Haptics are turned off while a gamepad is connected.
                if (AreHapticsEnabled)
                {
                    AreHapticsEnabled = false;
                }
            }
            else if (!_isRewinding)
            {
                if (AreHapticsEnabled != GetSavedEnableState())
                {
                    AreHapticsEnabled = GetSavedEnableState();
                }
            }
        }

        private void GenerateHapticFeedbacksDictionary(List<RacingHapticFeedback> hapticFeedbacks)
        {
            foreach (RacingHapticFeedback feedback in hapticFeedbacks)
            {
                // Entries whose GUID does not parse are skipped. A repeated GUID makes
                // Dictionary.Add throw.
                if (Guid.TryParse(feedback.MaterialGUID, out Guid guid))
                {
                    _hapticFeedbacksDictionary.Add(guid, feedback);
                }
            }
        }

        private bool IsCollisionAlreadyProcessed(CollisionEventArgs collision)
        {
            foreach (CollisionEventArgs existingCollision in _currentCollisions)
            {
                // Uses CollisionEventArgs.Equals, so what counts as a duplicate depends on that
                // type's equality.
                if (collision.Equals(existingCollision))
                {
                    return true;
                }
            }

            return false;
        }

        private void PlayCollisionFeedback(RacingHapticFeedback hapticFeedback)
        {
            if (hapticFeedback == null)
            {
                IDrasarioLogger.LogWarning<Core.CoreTags.Inputs.Haptics>("Haptic feedback parameter null");

                return;
            }

            if (AreHapticsInitialized &&
                _raceMode != null &&
                _raceMode.IsRaceStarted &&
                !IsPaused)
            {
                // Continuous feedback scales intensity with absolute speed through the curve and
                // plays for the configured duration. One-shot feedback plays only by type.
                if (!hapticFeedback.IsOneShot)
                {
                    int longitudinalVelocityInKmph = (int)(_playerDynamicsModule.Dynamics.LongitudinalVelocity * Constants.MpsToKmph);
                    float intensity = hapticFeedback.IntensityCurve.Evaluate(Math.Abs(longitudinalVelocityInKmph));
                    PlayOverTimeFeedback(hapticFeedback.Type, hapticFeedback.Duration, intensity);
                }
                else
                {
                    PlayOneShotFeedback(hapticFeedback.Type);
                }
            }
        }

        private void OnQualityManagerLoaded(QualityManager manager)
        {
            // Unsubscribes itself first so the TagsChanged hookup happens only once.
            QualityManager.ManagerLoaded -= OnQualityManagerLoaded;
            QualityManager.Instance.TagsChanged += RefreshQuality;
        }

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // Other game modes leave the captured state unchanged; they only produce the log line.
            if (gameMode is RaceMode)
            {
                _raceMode = gameMode as RaceMode;

                if (!_raceMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
                {
                    IDrasarioLogger.LogError<Core.CoreTags.Inputs.Haptics>("No RacersManagementModule found");

                    return;
                }

                var playerRacer = racersManagementModule.GetFirstRacer(ActorType.RacePlayer);
                _actor = playerRacer.VehicleActor;
                _playerDynamicsModule = _actor.DynamicsModule;
                _playerDynamicsModule.Dynamics.CollisionEventHandler += OnCollision;

                // Rewind handling is optional: without a record module, CheckGamepad alone
                // restores enablement.
                if (_raceMode.TryGetFirstModuleOfType(out _rewindModule))
                {
                    _rewindModule.ReadStarted += OnRewindStarted;
                    _rewindModule.ReadStopped += OnRewindStopped;
                }

                // Picks up the quality that is current when the race starts.
                RefreshQuality();
            }

            IDrasarioLogger.Log<Core.CoreTags.Inputs.Haptics>($"Supported: {AreHapticsSupported} Enabled: {AreHapticsEnabled}");
        }

        private void OnGameModeStopped(IGameMode gameMode)
        {
            if (_rewindModule != null)
            {
                _rewindModule.ReadStarted -= OnRewindStarted;
                _rewindModule.ReadStopped -= OnRewindStopped;
                _rewindModule = null;
            }

            // Clearing _isRewinding lets CheckGamepad restore the saved state again after the race
            // ends.
            _isRewinding = false;
            _raceMode = null;
            _actor = null;

            if (_playerDynamicsModule != null && _playerDynamicsModule.Dynamics != null)
            {
                _playerDynamicsModule.Dynamics.CollisionEventHandler -= OnCollision;
                _playerDynamicsModule = null;
            }
        }

        private void OnRewindStarted()
        {
            _isRewinding = true;
            // Haptics stay off during a rewind. CheckGamepad does not restore them while
            // _isRewinding is set.
            AreHapticsEnabled = false;
        }

        private void OnRewindStopped()
        {
            _isRewinding = false;
            // Restores the user's saved setting instead of the value it had before the rewind.
            AreHapticsEnabled = GetSavedEnableState();
        }

        private void OnCollision(CollisionEventArgs collision)
        {
            if (AreHapticsSupported && AreHapticsEnabled && (_hapticsQuality == null || _hapticsQuality.EnableCollisionHaptics))
            {
                // Only valid collisions against dynamic bodies at or above the configured normal
                // speed trigger feedback.
                if (collision.IsValid && collision.IsCollidingDynamics && collision.NormalVelocityInKmph >= _collisionHaptic.TriggerMinVelocity)
                {
                    if (IsCollisionAlreadyProcessed(collision))
                    {
                        return;
                    }

                    // Recording the collision before playing it means a repeat of the same
                    // collision before the next Update is ignored.
                    _currentCollisions.Add(collision);
                    PlayCollisionFeedback(_collisionHaptic);
                }
            }
        }
    }
}
