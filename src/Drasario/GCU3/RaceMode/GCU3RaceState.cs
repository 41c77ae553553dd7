/*
 * Race-mode state that adds nothing to RaceState and only forwards its constructor arguments.
 */
using Drasario.Racing.Game;

namespace Drasario.GCU3.RaceMode
{
    public class GCU3RaceState : RaceState
    {
        public GCU3RaceState(int stateId, IVehicleGameMode gameMode, int nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId) { }
    }
}
