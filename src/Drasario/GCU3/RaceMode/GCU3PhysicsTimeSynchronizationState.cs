/*
 * Reapplies the DOTS manager's current catch-up-time setting, with true as the second argument,
 * then ends the state in the same call.
 */
using Drasario.Core.Game;
using Drasario.DOTS;

namespace Drasario.GCU3.RaceMode
{
    public class GCU3PhysicsTimeSynchronizationState : IGameModeFsmState
    {
        public GCU3PhysicsTimeSynchronizationState(int stateId, IGameMode gameMode, int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {

        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            CommonDOTSManager.Instance.SetCatchUpTimeActivated(CommonDOTSManager.Instance.CatchUpTimeActivated, true);

            RequestStateEnd();
        }
    }
}
