/*
 * Base for drive-rating triggers. Each pairs a settings asset and a typed data asset with a
 * vehicle actor and its owning module, and turns a per-frame condition into points. Initialize,
 * Start/Stop and Pause/Resume set flags that gate TryUpdateTrigger, which asks the subclass's
 * AreConditionsMet and then scores by the settings' scoring type. OnActivation scoring gives one
 * lump of points on each frame the condition holds. DuringActivation scoring adds up curve points
 * per second and tracks the active duration. Activated and Deactivated events report the start and
 * the end of an activation.
 */
using System;

using UnityEngine;

using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;


namespace Drasario.GCU3.Game.DriveRating
{
    public abstract class IDriveRatingTrigger<t_settings,t_data> : IDriveRatingTrigger, IDisposable
        where t_settings : IDriveRatingTriggerSettings
        where t_data : IDriveRatingTriggerData
    {
        #region Vars
        private t_settings _settings;
        private t_data _data;

        private IVehicleActor _actor;
        private DriveRatingActorModule _owner;

        private bool _isInitialized = false;
        private bool _isStarted = false;
        private bool _isPaused = false;
        private float _activeDuration = 0.0f;
        private float _cumulatedPoints = 0.0f;

        private Action<IDriveRatingTrigger,IDriveRatingTriggerSettings,string> _triggerActivatedEvent;
        private Action<IDriveRatingTrigger,IDriveRatingTriggerSettings> _triggerDeactivatedEvent;
        
        /// <summary>
        /// Multiplies OnActivation points into CumulatedPoints; starts at 1 and changes only
        /// through SetCumulatedTriggerCount.
        /// </summary>
        private int _cumulatedTriggerCount = 1;
        #endregion

        #region Events
        public event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> Activated
        {
            add
            {
                // Removing first keeps each handler subscribed at most once.
                _triggerActivatedEvent -= value;
                _triggerActivatedEvent += value;
            }
            remove
            {
                _triggerActivatedEvent -= value;
            }
        }

        public event Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> Deactivated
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
        #endregion

        #region Getters
        public float CumulatedPoints => _cumulatedPoints;
        public int CumulatedTriggerCount => _cumulatedTriggerCount;

        protected t_settings Settings => _settings;
        protected t_data Data => _data;
        protected IVehicleActor Actor => _actor;
        protected DriveRatingActorModule Owner => _owner;

        protected float ActiveDuration => _activeDuration;
        #endregion

        #region Constructor

        public IDriveRatingTrigger(
            t_settings settings, IDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner)
        {
            _settings = settings;
            // Data arrives as the base type; the as-cast gives null when it is not a t_data.
            _data = data as t_data;
            _actor = actor;
            _owner = owner;
        }
        #endregion
        
        #region Lifecycle

        public virtual void Dispose()
        {
            // Stops before clearing references, so a disposed trigger returns no points from
            // TryUpdateTrigger.
            Stop();
            
            _settings = default;
            _data = default;
            _actor = null;
            _owner = null;
            _triggerActivatedEvent = null;
            _triggerDeactivatedEvent = null;
        }

        public virtual void Initialize()
        {
            _isInitialized = true;
            _isStarted = false;
            // Seeds the pause state from PauseManager when one exists, so a trigger initialized
            // during a pause scores nothing until Resume.
            _isPaused = TrueSingleton<PauseManager>.HasInstance ? TrueSingleton<PauseManager>.Instance.IsPaused : false;
        }
        
        public virtual void Start()
        {
            _isStarted = true;
        }

        public virtual void Pause()
        {
            _isPaused = true;
        }

        public virtual void Resume()
        {
            _isPaused = false;
        }

        public virtual void Stop()
        {
            _isStarted = false;
        }

        public virtual void Reset()
        {
            _activeDuration = 0.0f;
            _cumulatedPoints = 0.0f;
        }

        public virtual bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            // No points until both Initialize and Start have run, and none while paused.
            if(!_isInitialized || !_isStarted || _isPaused)
            {
                points = 0.0f;
                return false;
            }

            // If conditions are not met whatever
            if(!AreConditionsMet())
            {
                // Identify if an activation ended and trigger deactivation event if it was the case
                if(_activeDuration > 0)
                {
                    // Only the DuringActivation branch advances _activeDuration, so only that mode
                    // reaches this path. Reset runs before the event, so listeners read
                    // CumulatedPoints as 0.
                    Reset();
                    _triggerDeactivatedEvent?.Invoke(this, _settings);
                }

                points = 0.0f;
                return false;
            }

            // Compute based on scoring type
            if(_settings.ScoringType == TriggerScoringType.OnActivation)
            {
                // 1 because points are computed at the beginning => delta time is equal to 1
                points = ComputeDriveRatingPoints(1) + modifier;
                // Overwrites rather than adds. Example: curve value 10, modifier 2, count 3 gives
                // points 12 and CumulatedPoints 36. Activated fires on every frame this branch
                // runs.
                _cumulatedPoints = points * _cumulatedTriggerCount;
                _triggerActivatedEvent?.Invoke(this, _settings, GetAlternativeDisplayName());
                return true;
            }
            else if(_settings.ScoringType == TriggerScoringType.DuringActivation)
            {
                // True on the first frame of an activation, so this branch fires Activated once
                // per activation.
                bool wasActivated = _activeDuration <= 0;
                _activeDuration += deltaTime;

                // The duration grows first, so the curve is read at the elapsed time including
                // this frame. Example: curve value 20, deltaTime 0.05, modifier 0 gives 1 point.
                // The modifier is added per frame, not scaled by time.
                points = ComputeDriveRatingPoints(deltaTime) + modifier;
                _cumulatedPoints += points;

                if (wasActivated)
                {
                    _triggerActivatedEvent?.Invoke(this, _settings, GetAlternativeDisplayName());
                }

                return true;
            }

            // Any other scoring type scores nothing.
            points = 0.0f;
            return false;
        }

        #endregion

        #region IRaceBoosterTrigger Overrides

        protected abstract bool AreConditionsMet();

        protected virtual float ComputeDriveRatingPoints(float deltaTime)
        {
            // The curve is read as a rate at the active duration and scaled by the time passed in;
            // OnActivation passes 1 to take the raw value.
            return this._data.ComputeDriveRatingPoints(ActiveDuration) * deltaTime;
        }

        protected virtual void SetCumulatedTriggerCount(int cumulatedTriggerCount)
        {
            this._cumulatedTriggerCount = cumulatedTriggerCount;
        }

        /// <summary>
        /// Null by default; subclasses may return a name that is passed along with Activated.
        /// </summary>
        protected virtual string GetAlternativeDisplayName()
        {
            return null;
        }
        #endregion
    }
}
