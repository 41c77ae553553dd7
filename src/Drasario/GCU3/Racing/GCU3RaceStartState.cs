/*
 * When entered, turns off autopilot for every player racer, enables each one's race HUD, and
 * clears the mode's give-up flag. All of this happens before the base start-state logic runs.
 */
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.Racing
{
    public class GCU3RaceStartState : RaceStartState
    {
        /// <summary>
        /// A typed reference to the same mode object that is passed to the base constructor, used
        /// here to reach HasGiveUp.
        /// </summary>
        private IGCU3RaceMode _raceMode;

        public GCU3RaceStartState(int stateId, IGCU3RaceMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            _raceMode = gameMode;
        }

        public override void OnEnterState()
        {
            // Without a RacersManagementModule, the racer setup is skipped, but the give-up reset
            // and the base entry still happen.
            if (GameMode.TryGetFirstModuleOfType(out RacersManagementModule racersManagementModule))
            {
                List<IRacer> racers = new List<IRacer>();
                racersManagementModule.GetPlayerRacers(ref racers);
                
                RemoveAutoPilot(racers);
                ActivateHUD(racers);
            }
            ResetGiveUpValue();
            
            base.OnEnterState();
        }

        private void ResetGiveUpValue()
        {
            _raceMode.HasGiveUp = false;
        }

        private void RemoveAutoPilot(List<IRacer> racers)
        {
            foreach (IRacer racer in racers)
            {
                GCU3RaceModeHelpers.RemovePlayerAutopilot(racer);
            }
        }
        
        private void ActivateHUD(List<IRacer> racers)
        {
            foreach (IRacer racer in racers)
            {
                racer.View.EnableRaceHUD(true);
            }
        }
    }
}
