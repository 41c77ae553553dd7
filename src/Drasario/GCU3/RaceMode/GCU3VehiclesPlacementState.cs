/*
 * Places vehicles at race start through the base placement state and also notes when the race mode
 * raises a restart. The constructor looks up the racers management module and, when the game mode
 * is a RaceMode, subscribes to its restart event. Delete removes that subscription and drops the
 * stored references before the base cleanup runs.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.Racing;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.TrackNetwork;
using Drasario.UI;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// State that replaces <see cref="Drasario.Racing.Game.VehiclesPlacementState" /> with GCU3-specific behaviors.
    /// Keeps track of race restarts while placing the vehicles.
    /// </summary>
    public sealed class GCU3VehiclesPlacementState : VehiclesPlacementState
    {
        private RacersManagementModule _racersManagementModule;
        private List<IRacer> _playerRacers;

        private Drasario.Racing.Game.RaceMode _raceMode;
        private bool _raceRestarted;

        public GCU3VehiclesPlacementState(int stateId, IVehicleGameMode gameMode, int nextStateId = Int32.MinValue) : base(stateId, gameMode, nextStateId)
        {
            gameMode.TryGetFirstModuleOfType(out _racersManagementModule);

            // If the game mode is not a RaceMode, no restart subscription is made and the restart
            // flag stays false.
            if (gameMode is Drasario.Racing.Game.RaceMode raceMode)
            {
                _raceMode = raceMode;
                _raceMode.RestartRace += OnRaceRestarted;
            }

            _playerRacers = new List<IRacer>(2);
        }

        public override void Delete()
        {
            _racersManagementModule = null;

            if (_playerRacers != null)
            {
                _playerRacers.Clear();
                _playerRacers = null;
            }

            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestarted;
                _raceMode = null;
            }

            base.Delete();
        }
        
        /// <summary>
        /// Hands the result straight to the base handling.
        /// </summary>
        protected override void OnVehiclesPlaced(IRaceStartPlacingModule raceStartPlacingModule, bool success)
        {
            base.OnVehiclesPlaced(raceStartPlacingModule, success);
        }

        private void OnRaceRestarted()
        {
            // Set on each restart the race mode raises; nothing in this class resets it.
            _raceRestarted = true;
        }
    }
}
