/*
 * When the race ends, turns off every player's race HUD, puts each player on autopilot, and starts
 * the race-end audio snapshot with this state as owner. Exiting stops that snapshot. Players are
 * only handled when a RacersManagementModule exists.
 */
using System.Collections.Generic;

using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.GCU3.Audio;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3RaceEndState : IGameModeHierarchicalFsmState
    {
        public GCU3RaceEndState(int stateId,
                                IVehicleGameMode gameMode,
                                int nextStateId = int.MinValue)
            : base(stateId,
                   gameMode,
                   nextStateId)
        {
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            
            if (base.GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
            {
                // A fresh list is built on each entry and filled with the player racers.
                List<IRacer> players = new List<IRacer>();
                ((IRacersManagementModule)racersManagementModule).GetPlayerRacers(ref players);
                DisableAllPlayersHUD(players);
                SetAllPlayersAutopilot(players);
            }

            if (BaseSceneSingleton<AudioManagerFMOD>.HasInstance)
            {
                // Start and stop are both gated on the FMOD audio manager existing and both pass
                // this state, so the snapshot pairs across enter and exit.
                GCU3AudioManager.Instance.TryStartRaceEndSnapshot(this);
            }
        }
        
        public override void OnExitState()
        {
            if (BaseSceneSingleton<AudioManagerFMOD>.HasInstance)
            {
                GCU3AudioManager.Instance.TryStopRaceEndSnapshot(this);
            }
            
            base.OnExitState();
        }

        private void DisableAllPlayersHUD(List<IRacer> racers)
        {
            // Disable player huds
            foreach (var player in racers)
            {
                player.View.EnableRaceHUD(false);
            }
        }

        private void SetAllPlayersAutopilot(List<IRacer> racers)
        {
            foreach (var player in racers)
            {
                // How autopilot is applied to each player is left to GCU3RaceModeHelpers.
                GCU3RaceModeHelpers.SetPlayerAutopilot(player);
            }
        }
    }
}
