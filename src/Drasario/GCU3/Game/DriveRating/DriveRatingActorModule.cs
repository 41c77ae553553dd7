/*
 * Tracks a vehicle's drive rating score during a race by summing points from triggers and mapping
 * the score onto tiers that each carry a multiplier. Initialize registers with the current game
 * mode's rating module to get starting points, tiers, trigger settings and a highway flag, then
 * builds a trigger for each setting that has data for that road type. While the race runs, each
 * Update lets every trigger add points, notes which ones scored and clamps the total to the finite
 * tier span. Race start, restart and finish events gate updating, reset the score or stop the
 * triggers, and Delete undoes every registration.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.GCU3.Factory;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class DriveRatingActorModule : IActorModule, IDeletable, IInitializationActorModule, IUpdatableActorModule
    {
        private DriveRatingGameModeModule _driveRatingGameModeModule;
        private VehicleActor _actor;
        private VehicleActorRaceModule _raceModule;
        /// <summary>
        /// Set only by the race module's start event, so if there is no race module it stays false
        /// and Update never changes the score.
        /// </summary>
        private bool _isRaceStarted = false;

        private List<DriveRatingTier> _tiers;
        /// <summary>
        /// The lower bound is always 0 and the upper bound is the sum of the finite tier ranges; it
        /// is assigned only in Initialize.
        /// </summary>
        private Vector2 _pointsRange = Vector2.zero;

        /// <summary>
        /// Value returned by registration; Reset and a race restart bring the score back to it.
        /// </summary>
        private float _startingPoints;
        private float _currentPoints;
        private List<IDriveRatingTrigger> _triggers;
        /// <summary>
        /// Holds the triggers that returned points on the most recent Update and is rebuilt on
        /// every Update.
        /// </summary>
        private List<IDriveRatingTrigger> _activeTriggers;

        private Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> _triggerActivatedEvent;
        private Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> _triggerDeactivatedEvent;

        public bool HasTriggers => _triggers != null && _triggers.Count > 0;
        public Vector2 DriveRatingPointsRange => _pointsRange;
        public float DriveRatingPoints
        {
            get => _currentPoints;
            internal set => _currentPoints = value;
        }
        /// <summary>
        /// Recomputed on each read from the current score.
        /// </summary>
        public float DriveRatingMultiplier => ComputeMultiplier();
        public List<IDriveRatingTrigger> Triggers => _triggers;
        public List<IDriveRatingTrigger> ActiveTriggers => _activeTriggers;
        public bool DisplayTiers => _driveRatingGameModeModule != null && _driveRatingGameModeModule.DisplayTiers;
        public int FinalTierIndex => _tiers.Count - 1;

        public event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> TriggerActivated
        {
            add 
            {
                // Removing before adding keeps a handler subscribed at most once, so adding the
                // same handler twice still invokes it once per activation.
                _triggerActivatedEvent -= value;
                _triggerActivatedEvent += value;
            }
            remove 
            {
                _triggerActivatedEvent -= value;
            }
        }

        /// <summary>
        /// Uses the same at-most-once subscription as TriggerActivated.
        /// </summary>
        public event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> TriggerDeactivated
        {
            add 
            {
                _triggerDeactivatedEvent -= value;
                _triggerDeactivatedEvent += value;
            }
            remove 
            {
                _triggerDeactivatedEvent -= value;
            }
        }

        /// <summary>
        /// Race events are subscribed only if the actor already has a race module at construction;
        /// otherwise the race never counts as started for this module.
        /// </summary>
        public DriveRatingActorModule(VehicleActor actor)
        {
            _actor = actor;
            if (_actor.TryGetFirstModule(out _raceModule))
            {
                _raceModule.RaceStartedEvent += OnRaceStarted;
                _raceModule.RaceRestartedEvent += OnRaceRestarted;
                _raceModule.RaceFinishedEvent += OnRaceFinished;
            }
        }

        /// <summary>
        /// Leaves the game mode module, drops the race event handlers, unsubscribes and disposes
        /// each trigger, then clears both subscriber lists so no listener stays referenced.
        /// </summary>
        public void Delete()
        {
            if (_driveRatingGameModeModule != null)
            {
                _driveRatingGameModeModule.UnregisterDriveRatingModule(this);
                _driveRatingGameModeModule = null;
            }
            _actor = null;

            if (_raceModule != null)
            {
                _raceModule.RaceStartedEvent -= OnRaceStarted;
                _raceModule.RaceRestartedEvent -= OnRaceRestarted;
                _raceModule.RaceFinishedEvent -= OnRaceFinished;
                _raceModule = null;
            }
            _tiers = null;

            if (_triggers != null)
            {
                foreach (var trigger in _triggers)
                {
                    trigger.Activated -= OnTriggerActivated;
                    trigger.Deactivated -= OnTriggerDeactivated;
                    trigger.Dispose();
                }
                _triggers.Clear();
                _triggers = null;
            }
            
            if (_activeTriggers != null)
            {
                _activeTriggers.Clear();
                _activeTriggers = null;
            }
            
            _triggerActivatedEvent = null;
            _triggerDeactivatedEvent = null;
        }

        public void Initialize()
        {
            // If the game mode has no drive rating module, or registration returns no parameters,
            // the module keeps no triggers and every per-frame and lifecycle call then does
            // nothing.
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<DriveRatingGameModeModule>(out _driveRatingGameModeModule))
            {
                return;
            }

            // Registration happens before the parameters are checked, so the starting points are
            // set and Delete will unregister even when no parameters come back.
            _startingPoints = _driveRatingGameModeModule.RegisterDriveRatingModule(this, out DriveRatingGameModeModuleParameters driveRatingGameModeModuleParameters,
                out bool isHighway);
            _currentPoints = _startingPoints;

            if (driveRatingGameModeModuleParameters == null)
            {
                return;
            }
            
            List<IDriveRatingTriggerSettings> settings = driveRatingGameModeModuleParameters.Settings;
            _tiers = driveRatingGameModeModuleParameters.Tiers;
            _pointsRange = ComputePointsRange(driveRatingGameModeModuleParameters.Tiers);

            if (settings != null && settings.Count > 0)
            {
                _triggers = new List<IDriveRatingTrigger>(settings.Count);
                _activeTriggers = new List<IDriveRatingTrigger>(settings.Count);
                foreach (var setting in settings)
                {
                    // The registration flag picks highway or road data, and a setting with no data
                    // for the current road type gets no trigger.
                    IDriveRatingTriggerData ratingData = isHighway ? setting.HighwayRatingData : setting.RoadRatingData;
                    if (ratingData != null)
                    {
                        // The factory receives the setting, its chosen data, the vehicle and this
                        // module as the argument array.
                        _triggers.Add(Drasario.GCU3.Factory.IFactory<IDriveRatingTriggerSettings, IDriveRatingTrigger>.Create(setting, new object[] { setting, ratingData, _actor, this }));
                    }
                }
                
                // Each trigger is initialized before its handlers are attached, so events raised
                // during its Initialize call would not be forwarded.
                foreach (var trigger in _triggers)
                {
                    trigger.Initialize();
                    trigger.Activated += OnTriggerActivated;
                    trigger.Deactivated += OnTriggerDeactivated;
                }
            }
        }

        public void Update(float deltaTime)
        {
            if (_triggers == null || !_isRaceStarted)
            {
                return;
            }

            // Each trigger is removed from the active list and re-added only if it scores this
            // frame, so the list holds exactly this frame's scorers. Clamping is done once after
            // all triggers, so only the sum is bounded: with a range of 0..300, a score of 295 and
            // triggers giving +10 then -20 ends at 285, not 280.
            foreach (IDriveRatingTrigger trigger in _triggers)
            {
                if (_activeTriggers.Contains(trigger))
                {
                    _activeTriggers.Remove(trigger);
                }
                
                if (trigger.TryUpdateTrigger(deltaTime, out float points))
                {
                    _currentPoints += points;
                    _activeTriggers.Add(trigger);
                }
            }

            _currentPoints = Mathf.Clamp(_currentPoints, _pointsRange.x, _pointsRange.y);
        }

        public void Start()
        {
            if (_triggers == null)
            {
                return;
            }
            foreach (var trigger in _triggers)
            {
                trigger.Start();
            }
        }

        public void Pause()
        {
            if (_triggers == null)
            {
                return;
            }
            foreach (var trigger in _triggers)
            {
                trigger.Pause();
            }
        }

        public void Resume()
        {
            if (_triggers == null)
            {
                return;
            }
            
            foreach (var trigger in _triggers)
            {
                trigger.Resume();
            }
        }

        public void Stop()
        {
            if (_triggers == null)
            {
                return;
            }
            foreach (var trigger in _triggers)
            {
                trigger.Stop();
            }
        }

        /// <summary>
        /// Restores the starting score even when there are no triggers; the race started flag is
        /// left unchanged.
        /// </summary>
        public void Reset()
        {
            _currentPoints = _startingPoints;
            if (_triggers == null)
            {
                return;
            }
            foreach (var trigger in _triggers)
            {
                trigger.Reset();
            }
        }

        /// <summary>
        /// Activation and deactivation map to Start and Stop on every trigger.
        /// </summary>
        public void Activate()
        {
            this.Start();
        }

        public void Deactivate()
        {
            this.Stop();
        }

        /// <summary>
        /// Returns the neutral multiplier 1 when no tiers are set.
        /// </summary>
        public float ComputeMultiplier(float points)
        {
            if (_tiers == null || _tiers.Count <= 0)
            {
                return 1;
            }

            // Points beyond every finite tier make ComputeTier return null; the last tier's
            // multiplier applies then.
            DriveRatingTier tier = ComputeTier(points, out _, out _, out _);
            return tier != null ? tier.Multiplier : _tiers[_tiers.Count - 1].Multiplier;
        }

        private float ComputeMultiplier()
        {
            if (_tiers == null || _tiers.Count <= 0)
            {
                return 1;
            }

            DriveRatingTier tier = ComputeTier(out _, out _, out _);
            return tier != null ? tier.Multiplier : _tiers[_tiers.Count - 1].Multiplier;
        }

        /// <summary>
        /// Adds tier ranges in order until the first negative, infinite range ends the sum.
        /// Example: ranges 100, 200, -1, 50 give (0, 300), and the tier after the infinite one is
        /// ignored.
        /// </summary>
        private Vector2 ComputePointsRange(List<DriveRatingTier> tiers)
        {
            float endRange = 0;
            foreach (var tier in tiers)
            {
                if (tier.PointsRange < 0)
                {
                    break;
                }

                endRange += tier.PointsRange;
            }

            return new Vector2(0, endRange);
        }

        public DriveRatingTier ComputeTier(out int tierIndex, out float tierCompletion, out bool isFinalTier)
        {
            return ComputeTier(_currentPoints, out tierIndex, out tierCompletion, out isFinalTier);
        }

        /// <summary>
        /// Walks the tiers, accumulating their end points, and returns the first tier whose end
        /// lies above the points; completion is the share of that tier covered. With ranges 100,
        /// 200, -1, a score of 150 passes tier 0 (end 100) and lands in tier 1 (100 to 300) with
        /// completion (150 - 100) / 200 = 0.25, while 300 reaches the infinite tier at index 2 with
        /// completion 1 and final true.
        /// </summary>
        public DriveRatingTier ComputeTier(float points, out int tierIndex, out float tierCompletion, out bool isFinalTier)
        {
            float pointsEnd = 0;
            if (_tiers == null)
            {
                tierIndex = -1;
                tierCompletion = 0;
                isFinalTier = false;
                return null;
            }

            for (int i = 0; i < _tiers.Count; i++)
            {
                var tier = _tiers[i];
                tierIndex = i;
                
                // Infinite tier
                if (tier.PointsRange < 0)
                {
                    isFinalTier = true;
                    tierCompletion = 1;
                    return tier;
                }
                
                float previousStart = pointsEnd;
                pointsEnd += tier.PointsRange;

                // The test is strict, so a score exactly on a boundary belongs to the next tier.
                if (points < pointsEnd)
                {
                    isFinalTier = false;
                    tierCompletion = Mathf.Clamp01((points - previousStart) / tier.PointsRange);
                    return tier;
                }
            }

            // Reached when every tier is finite and the points are at or beyond their total, as at
            // the top clamped score; the multiplier methods then fall back to the last tier.
            tierIndex = -1;
            tierCompletion = 0;
            isFinalTier = false;
            return null;
        }

        private void OnTriggerActivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings, string alternativeDisplayName = null)
        {
            _triggerActivatedEvent?.Invoke(trigger, settings, alternativeDisplayName);
        }

        private void OnTriggerDeactivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings)
        {
            _triggerDeactivatedEvent?.Invoke(trigger, settings);
        }

        private void OnRaceStarted()
        {
            _isRaceStarted = true;
        }

        /// <summary>
        /// Stops scoring until the next start event and returns the score to the starting value.
        /// </summary>
        private void OnRaceRestarted()
        {
            _isRaceStarted = false;
            this.Reset();
        }

        /// <summary>
        /// Stops the triggers but keeps the score, so the final rating can still be read after the
        /// race.
        /// </summary>
        private void OnRaceFinished()
        {
            _isRaceStarted = false;
            this.Stop();
        }
        
        /// <summary>
        /// Module attach, detach and sibling module notices need no handling here.
        /// </summary>
        public void OnModuleAttached()
        {
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
        }
    }
}
