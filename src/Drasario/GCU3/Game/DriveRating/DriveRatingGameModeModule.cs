/*
 * Ties every vehicle's drive-rating actor module to the race lifecycle and relays their trigger
 * events. Actor modules register themselves, receiving the shared parameters and starting points;
 * the module keeps them in a list and forwards race start, finish, restart, pause and resume to
 * each one as Start, Stop, Reset, Pause and Resume. Trigger activation and deactivation from any
 * registered module are re-raised through this module's own events, so listeners subscribe here
 * once rather than per vehicle. Delete removes the race subscriptions, deletes each actor module
 * and drops all listeners.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using System.Collections.Generic;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class DriveRatingGameModeModule : IGameModeModule
    {
        #region FIELDS

        private DriveRatingGameModeModuleParameters _parameters = null;
        private IGCU3RaceMode _raceMode = null;
        /// <summary>
        /// Created on first registration; null before that and after Delete, which every broadcast
        /// handler checks for.
        /// </summary>
        private List<DriveRatingActorModule> _actorModules = null;

        private System.Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> _triggerActivatedEvent;
        private System.Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> _triggerDeactivatedEvent;

        #endregion

        #region PROPERTIES

        public bool DisplayTiers => _parameters.DisplayTiers;
        public float StartingPoints => _parameters.StartingPoints;

        #endregion

        #region EVENTS

        public event System.Action<IDriveRatingTrigger, IDriveRatingTriggerSettings, string> TriggerActivated
        {
            add
            {
                // Removing before adding keeps a handler from being attached twice, so a repeated
                // subscription still gets one call per event.
                _triggerActivatedEvent -= value;
                _triggerActivatedEvent += value;
            }
            remove => _triggerActivatedEvent -= value;
        }

        public event System.Action<IDriveRatingTrigger, IDriveRatingTriggerSettings> TriggerDeactivated
        {
            add
            {
                _triggerDeactivatedEvent -= value;
                _triggerDeactivatedEvent += value;
            }
            remove => _triggerDeactivatedEvent -= value;
        }

        #endregion

        #region CONSTRUCTORS

        public DriveRatingGameModeModule(
            IGameMode gameMode,
            DriveRatingGameModeModuleParameters parameters
        ) : base(gameMode)
        {
            _parameters = parameters;

            // Only race modes implementing IGCU3RaceMode drive the lifecycle; for other game modes
            // the registered actor modules are never started, stopped or reset from here.
            if (gameMode is IGCU3RaceMode gcu3)
            {
                _raceMode = gcu3;
                _raceMode.RaceStarted += OnRaceStarted;
                _raceMode.RaceFinished += OnRaceFinished;
                _raceMode.RestartRace += OnRaceRestared;
            }
        }

        #endregion

        #region API

        public override void Delete()
        {
            _parameters = null;

            if (_raceMode != null)
            {
                _raceMode.RaceStarted -= OnRaceStarted;
                _raceMode.RaceFinished -= OnRaceFinished;
                _raceMode.RestartRace -= OnRaceRestared;
                _raceMode = null;
            }

            if (_actorModules != null)
            {
                foreach (var module in _actorModules)
                {
                    // Actor modules are deleted here, so this module owns their teardown.
                    module.Delete();
                }
                _actorModules.Clear();
                _actorModules = null;
            }

            _triggerActivatedEvent = null;
            _triggerDeactivatedEvent = null;

            base.Delete();
        }

        public float RegisterDriveRatingModule(DriveRatingActorModule module, out DriveRatingGameModeModuleParameters parameters, out bool isOnHighwayTrack)
        {
            isOnHighwayTrack = false;
            // With no parameters, as after Delete, registration is refused: parameters comes back
            // null, 0 points are returned, and the module is neither listed nor subscribed.
            if (_parameters == null)
            {
                parameters = null;
                return 0f;
            }

            parameters = _parameters;

            if (_actorModules == null)
            {
                _actorModules = new List<DriveRatingActorModule>();
            }

            // A module registered twice is listed once, so each broadcast reaches it once.
            if (!_actorModules.Contains(module))
            {
                _actorModules.Add(module);
            }

            var raceMode = GameMode.Data as RaceModeData;

            if (raceMode != null)
            {
                var track = raceMode.Race;
                // isOnHighwayTrack stays false unless the game mode's data is RaceModeData and the
                // helper judges its race a highway track.
                isOnHighwayTrack = GCU3RaceModeHelpers.IsHighwayTrack(track);
            }

            module.TriggerActivated += OnTriggerActivated;
            module.TriggerDeactivated += OnTriggerDeactivated;

            return _parameters.StartingPoints;
        }

        public void UnregisterDriveRatingModule(DriveRatingActorModule module)
        {
            // Unsubscribes before checking the list, so the event links are cut even for a module
            // that is not listed.
            module.TriggerActivated -= OnTriggerActivated;
            module.TriggerDeactivated -= OnTriggerDeactivated;

            if (_actorModules == null || !_actorModules.Contains(module))
                return;
            _actorModules.Remove(module);
        }

        public override void OnGameModePaused()
        {
            base.OnGameModePaused();

            if (_actorModules == null || _actorModules.Count <= 0)
                return;

            foreach (var item in _actorModules)
            {
                item.Pause();
            }
        }

        public override void OnGameModeResumed()
        {
            if (_actorModules == null || _actorModules.Count <= 0)
                return;

            foreach (var item in _actorModules)
            {
                item.Resume();
            }
            base.OnGameModeResumed();
        }

        #endregion

        #region PRIVATE

        private void OnRaceStarted()
        {
            if (_actorModules == null || _actorModules.Count <= 0)
                return;

            foreach (var item in _actorModules)
            {
                item.Start();
            }
        }

        /// <summary>
        /// The give-up flag and value are not used; every registered module is stopped the same
        /// way.
        /// </summary>
        private void OnRaceFinished(bool playerGaveUp, float value)
        {
            if (_actorModules == null || _actorModules.Count <= 0)
                return;

            foreach (var item in _actorModules)
            {
                item.Stop();
            }
        }

        private void OnRaceRestared()
        {
            if (_actorModules == null || _actorModules.Count <= 0)
                return;

            foreach (var item in _actorModules)
            {
                item.Reset();
            }
        }

        /// <summary>
        /// The optional display name defaults to null and is passed on unchanged.
        /// </summary>
        private void OnTriggerActivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings, string alternativeDisplayName = null)
        {
            _triggerActivatedEvent?.Invoke(trigger, settings, alternativeDisplayName);
        }

        private void OnTriggerDeactivated(IDriveRatingTrigger trigger, IDriveRatingTriggerSettings settings)
        {
            _triggerDeactivatedEvent?.Invoke(trigger, settings);
        }

        #endregion
    }
}
