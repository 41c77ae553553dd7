using Drasario.Racing;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// Race state for Freeroam mode: does not end the race upon completing 1 lap, and only ends
    /// when the player gives up.
    /// </summary>
    public sealed class FreeRoamingRaceState : GCU3RaceState
    {
        public FreeRoamingRaceState(int stateId, IVehicleGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
        }
        
        /// <summary>
        /// Left empty so a lap never ends the race; it ends only through another path, such as the
        /// player giving up.
        /// </summary>
        protected override void OnCheckpointPassed(RacerLapData data)
        {
            // Freeroam does not end the race.
        }
    }
}
