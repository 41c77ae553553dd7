/*
 * Drives race-specific vehicle part animation parameters from the vehicle's dynamics and lights.
 * Start reads the current game mode and, when it is a RaceMode, subscribes to its restart event
 * and its countdown and race-loop state entries. Unless rewind updates are allowed, it also
 * subscribes to the record module's read start and stop; OnDestroy removes each of these handlers.
 * Each frame the base class calls UpdateParameters before it pushes values to the animators. That
 * call maps lighter flags to Headlights and copies brake, speed and smoothed steering from the
 * actor. Race mode switches on at warm-up, countdown or race start, depending on the configured
 * trigger.
 */
namespace Vehicle
{
    using System.Collections.Generic;
    using Drasario.Core.FiniteStateMachine;
    using Drasario.Core;
    using Drasario.Core.Game;
    using Drasario.Racing.Actor;
    using Drasario.Racing.Game;
    using Drasario.Racing.Rendering;
    using UnityEngine;

    /// <summary>
    /// Extends base vehicle part animator to have the specificities of race.
    /// </summary>
    public class RacePartAnimator : VehiclePartAnimator
    {
        /// <summary>
        /// Headlights values associated to vehicle lighter flags.
        /// </summary>
        public static readonly Dictionary<VehicleLighter.LightFlag, int> HEADLIGHTS_VALUES = new()
        {
            [VehicleLighter.LightFlag.LowBeams] = 1,
            [VehicleLighter.LightFlag.HighBeams] = 2,
        };

        /// <summary>
        /// Chooses the moment race mode turns on: at Start for WarmUp, or on entering the countdown
        /// or race-loop state.
        /// </summary>
        [SerializeField]
        private RaceModeTrigger _raceModeTrigger;

        /// <summary>
        /// Smoothing time in seconds passed to Mathf.SmoothDamp for Direction; zero makes steering
        /// follow almost instantly.
        /// </summary>
        [SerializeField]
        private float _directionSmoothTime;

        /// <summary>
        /// When false, brake, speed and direction stop updating while the record module is reading
        /// back, that is during rewind.
        /// </summary>
        [SerializeField]
        private bool _updateInRewind;

        /// <summary>
        /// Optional; when unset, Headlights keeps its last value, which is 0 after a reset.
        /// </summary>
        [SerializeField]
        private VehicleLighter _vehicleLighter;

        /// <summary>
        /// When do we want to start and stop the race mode animations
        /// </summary>
        [HideInInspector]
        public RaceModeTrigger RaceModeTrigger => _raceModeTrigger;
        
        private IDynamicsAccessor _dynamicsAccessor;

        private RaceMode _raceMode;
        private FiniteStateMachine _raceModeFSM;
        private RaceLoopState _raceLoopState;
        private RaceCountdownState _raceCountdownState;
        private bool _isCurrentlyRewinding;
        private RaceModeRecordModule _recordModule;
        
        private float _directionDampVelocity;

        #region Unity lifecycle

        protected override void Start()
        {
            // Must run first: the base Start fetches the VehicleActor that is used below as the
            // dynamics source.
            base.Start();

            if (GameModeManager.Instance != null)
            {
                // The cast yields null when the current mode is not a RaceMode; race events are
                // then not subscribed.
                _raceMode = GameModeManager.Instance.CurrentGameMode as RaceMode;
                if (_raceMode != null)
                    _raceMode.RestartRace += OnRaceRestart;
                _raceModeFSM = _raceMode?.FiniteStateMachine;

                if (_raceModeFSM != null)
                {
                    // Each state handler is attached only if the FSM reports such a state.
                    if (_raceModeFSM.TryGetFirstState(out _raceLoopState))
                    {
                        _raceLoopState.StateEntered += OnRaceLoopStateEnter;
                    }
                    if (_raceModeFSM.TryGetFirstState(out _raceCountdownState))
                    {
                        _raceCountdownState.StateEntered += OnRaceCountdownStateEnter;
                    }
                    // The rewind flag is only ever set through these handlers, so with
                    // _updateInRewind true it stays false.
                    if (!_updateInRewind && _raceMode.TryGetFirstModuleOfType(out _recordModule))
                    {
                        _recordModule.ReadStarted += OnRewindStarted;
                        _recordModule.ReadStopped += OnRewindStopped;
                    }
                }
            }

            _dynamicsAccessor = VehicleActor;
            
            SetInitialState();
            HandleRaceModeActivation();
        }

        protected override void OnDestroy()
        {
            _dynamicsAccessor = null;

            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestart;
                _raceMode = null;
            }
            if (_raceModeFSM != null)
            {
                if (_raceLoopState != null)
                    _raceLoopState.StateEntered -= OnRaceLoopStateEnter;
                if (_raceCountdownState != null)
                    _raceCountdownState.StateEntered -= OnRaceCountdownStateEnter;

                _raceModeFSM = null;
            }

            if (_recordModule != null)
            {
                _recordModule.ReadStarted -= OnRewindStarted;
                _recordModule.ReadStopped -= OnRewindStopped;
            }

            base.OnDestroy();
        }

        #endregion

        /// <summary>
        /// Sets the initial state.
        /// </summary>
        private void SetInitialState()
        {
            BrakePedal = 0;
            VehicleSpeed = 0;
            Direction = 0;
            Headlights = 0;

            // Clearing the damp velocity keeps a restart from carrying the previous steering
            // motion into the next SmoothDamp.
            _directionDampVelocity = 0;
        }

        /// <summary>
        /// Updates the parameters
        /// </summary>
        protected override void UpdateParameters()
        {
            if (_vehicleLighter != null)
            {
                // High beams take priority: with both flags active, Headlights is 2, not 1.
                if (_vehicleLighter.IsLightActivated(VehicleLighter.LightFlag.HighBeams))
                {
                    Headlights = HEADLIGHTS_VALUES[VehicleLighter.LightFlag.HighBeams];
                }
                else if (_vehicleLighter.IsLightActivated(VehicleLighter.LightFlag.LowBeams))
                {
                    Headlights = HEADLIGHTS_VALUES[VehicleLighter.LightFlag.LowBeams];
                }
                else
                {
                    Headlights = 0;
                }
            }

            if (_dynamicsAccessor != null)
            {
                // Headlights were already updated above, so lights still follow the lighter during
                // rewind while brake, speed and direction keep their last values.
                if (!_updateInRewind && _isCurrentlyRewinding)
                {
                    return;
                }

                BrakePedal = _dynamicsAccessor.GetBrakingPedalPosition();
                VehicleSpeed = _dynamicsAccessor.GetLongitudinalVelocityInKmph();
                // Eases toward the steering input: from 0 toward a target of 1, Direction moves
                // gradually over roughly _directionSmoothTime seconds instead of jumping, using
                // this frame's delta time.
                Direction = Mathf.SmoothDamp(Direction, _dynamicsAccessor.GetSteeringControlPosition(), ref _directionDampVelocity, _directionSmoothTime);
            }
        }

        private void HandleRaceModeActivation()
        {
            // RaceStart and Countdown are handled later by the state-entry callbacks; nothing in
            // this class sets race mode back to false.
            switch (RaceModeTrigger)
            {
                case RaceModeTrigger.RaceStart:
                    break;
                case RaceModeTrigger.Countdown:
                    break;
                case RaceModeTrigger.WarmUp:
                    RaceModeEnabled = true;
                    break;
            }
        }
        
        #region Callbacks

        private void OnRaceCountdownStateEnter()
        {
            if (_raceModeTrigger == RaceModeTrigger.Countdown)
            {
                RaceModeEnabled = true;
            }
        }

        private void OnRaceLoopStateEnter()
        {
            if (_raceModeTrigger == RaceModeTrigger.RaceStart)
            {
                RaceModeEnabled = true;
            }
        }

        private void OnRaceRestart()
        {
            // Zeroes brake, speed, direction and headlights but leaves RaceModeEnabled as it was.
            SetInitialState();
        }

        private void OnRewindStarted()
        {
            _isCurrentlyRewinding = true;
        }

        private void OnRewindStopped()
        {
            _isCurrentlyRewinding = false;
        }

        #endregion
    }
}
