/*
 * Fires an inspector event when a player racer crosses a distance threshold around this object,
 * either moving out past it or coming within it, depending on the check type. Start subscribes to
 * game-mode start and stop and registers for pause. When a race mode starts, the component hooks
 * that race's events and collects the player racers from its RacersManagementModule. Each frame,
 * Update compares each player's previous and current squared distance with the squared target, so
 * the event fires once per crossing rather than every frame. The other UnityEvents relay
 * game-mode, race and pause notifications to the inspector.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Core;
    using Core.Game;
    using Drasario.Racing.Game;
    using Drasario.Racing.Racer;
    using UnityEngine;
    using UnityEngine.Events;

    public sealed class PlayerDistanceObserver : MonoBehaviour, IPausable
    {
        #region Enums

        private enum DistanceCheck
        {
            SuperiorToTarget,
            InferiorToTarget,
        }

        #endregion Enums

        #region Properties

        public bool CheckForSuperiorDistance => _checkType == DistanceCheck.SuperiorToTarget;

        public float TargetDistance => _targetDistance;

        #endregion Properties

        #region Methods

        #region MonoBehaviour Methods

        /// <summary>
        /// Each unsubscription is guarded, so destroying this after the game-mode or pause managers
        /// are gone does not touch them.
        /// </summary>
        private void OnDestroy()
        {
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
            }

            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode.RestartRace -= OnRaceRestarted;
                _raceMode.RaceFinished -= OnRaceFinished;
                _raceMode = null;
            }

            if (_players != null)
            {
                _players.Clear();
                _players = null;
            }

            if (_playerDistances != null)
            {
                _playerDistances.Clear();
                _playerDistances = null;
            }

            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }
        }

        private void Start()
        {
            // Squaring once lets Update compare against SqrMagnitude without square roots; a
            // target of 30 becomes 900. Changes to _targetDistance after Start are not picked up.
            _sqrTargetDistance = Mathf.Pow(_targetDistance, 2);

            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStarted;
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
            }

            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.RegisterPausable(this);
            }
        }

        private void Update()
        {
            // Stays idle until a race mode with a racers module has filled the dictionary.
            if (_playerDistances == null || _playerDistances.Count <= 0)
            {
                return;
            }

            foreach (IRacer player in _players)
            {
                float sqrCurrentDistance = _playerDistances[player];
                float sqrPlayerCurrentDistance =
                    Vector3.SqrMagnitude(player.VehicleActor.transform.position - transform.position);

                switch (_checkType)
                {
                    // Outward crossing: fires when the previous value was below the target and the
                    // current one is at or beyond it. Because tracking starts at float.MaxValue,
                    // no player fires on the first frame.
                    case DistanceCheck.SuperiorToTarget:
                        if (sqrCurrentDistance < _sqrTargetDistance && sqrPlayerCurrentDistance >= _sqrTargetDistance)
                        {
                            _onDistanceCheckEvent?.Invoke();
                        }

                        break;
                    case DistanceCheck.InferiorToTarget:
                        // Inward crossing. Since tracking starts at float.MaxValue, a player
                        // already inside on the first frame fires at once. Example: with a target
                        // of 30 (900) and a player 10 units away (100), MaxValue > 900 and 100 <=
                        // 900, so the event fires.
                        if (sqrCurrentDistance > _sqrTargetDistance && sqrPlayerCurrentDistance <= _sqrTargetDistance)
                        {
                            _onDistanceCheckEvent?.Invoke();
                        }

                        break;
                    default:
                        throw new NotImplementedException($"{GetType().Name} : {_checkType} is not supported yet.");
                }

                // Stored so the next frame can detect the crossing.
                _playerDistances[player] = sqrPlayerCurrentDistance;
            }
        }

        #endregion MonoBehaviour Methods

        #region Protected and Private Methods

        #region Event Receivers

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // Non-race modes clear the distances, which makes Update return early.
            if (gameMode is IGCU3RaceMode createdRaceMode)
            {
                _raceMode = createdRaceMode;
                _raceMode.RaceStarted += OnRaceStarted;
                _raceMode.RestartRace += OnRaceRestarted;
                _raceMode.RaceFinished += OnRaceFinished;
            }
            else
            {
                _playerDistances?.Clear();
                return;
            }

            // This event is raised before the racers module is checked, so it still fires when no
            // racers are found.
            _onGameModeStarted?.Invoke();

            if (!gameMode.TryGetFirstModuleOfType(out RacersManagementModule racersModule))
            {
                _playerDistances?.Clear();
                return;
            }

            // The collections are reused across game modes instead of being reallocated.
            _players ??= new List<IRacer>();
            _players.Clear();
            _playerDistances ??= new Dictionary<IRacer, float>();
            _playerDistances.Clear();

            // Passed by ref, so the module fills the list or may replace it.
            racersModule.GetPlayerRacers(ref _players);

            foreach (IRacer racer in _players)
            {
                // float.MaxValue stands for "infinitely far" as the starting previous distance,
                // which decides the first-frame results described in Update.
                _playerDistances.TryAdd(racer, float.MaxValue);
            }
        }

        private void OnGameModeStopped(IGameMode gameMode)
        {
            _onGameModeStopped?.Invoke();

            // _players is created together with _playerDistances, so checking one covers both.
            if (_playerDistances != null)
            {
                _players.Clear();
                _playerDistances.Clear();
            }
        }

        private void OnRaceStarted()
        {
            _onRaceStartedEvent?.Invoke();
        }

        private void OnRaceRestarted()
        {
            _onRaceRestartedEvent?.Invoke();
        }

        private void OnRaceFinished(bool playerGaveUp, float value)
        {
            _onRaceFinishedEvent?.Invoke();
        }

        /// <summary>
        /// Pause callback, received through the registration made in Start.
        /// </summary>
        public void OnGamePaused()
        {
            _onRacePaused?.Invoke();
        }

        /// <summary>
        /// Nothing fires without a current game mode. For race modes, the resume event fires only
        /// once the race has started, so resuming before the start is silent. For other modes it
        /// always fires.
        /// </summary>
        public void OnGameResumed()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;

            if (currentGameMode == null)
            {
                return;
            }

            if (currentGameMode is IGCU3RaceMode raceMode)
            {
                OnRaceModeResumed(raceMode);
            }
            else
            {
                OnGamemodeResumed();
            }
        }

        private void OnRaceModeResumed(IGCU3RaceMode raceMode)
        {
            if (!raceMode.IsRaceStarted)
            {
                return;
            }

            _onRaceResumed?.Invoke();
        }

        private void OnGamemodeResumed()
        {
            _onRaceResumed?.Invoke();
        }

        #endregion Event Receivers

        #endregion Protected and Private Methods

        #endregion Methods

        #region Protected and Private Fields

        /// <summary>
        /// Defaults to an inward check at 30 units.
        /// </summary>
        [SerializeField] private DistanceCheck _checkType = DistanceCheck.InferiorToTarget;
        [SerializeField] private float _targetDistance = 30.0f;
        [SerializeField, Space] private UnityEvent _onDistanceCheckEvent;
        [SerializeField, Space, Header("Game Mode")] private UnityEvent _onGameModeStarted;
        [SerializeField] private UnityEvent _onGameModeStopped;
        [SerializeField, Space, Header("Race")] private UnityEvent _onRaceStartedEvent;
        [SerializeField] private UnityEvent _onRaceRestartedEvent;
        [SerializeField] private UnityEvent _onRaceFinishedEvent;
        [SerializeField] private UnityEvent _onRacePaused;
        [SerializeField] private UnityEvent _onRaceResumed;

        /// <summary>
        /// Set in Start from _targetDistance.
        /// </summary>
        private float _sqrTargetDistance = 0.0f;
        private List<IRacer> _players;
        private Dictionary<IRacer, float> _playerDistances;
        private IGCU3RaceMode _raceMode;

        #endregion Protected and Private Fields
    }
}
