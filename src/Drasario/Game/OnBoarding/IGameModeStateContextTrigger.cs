/*
 * Game-mode trigger that also names the FSM state that its runtime watcher listens to.
 */
using Drasario.Core.FiniteStateMachine;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeStateContextTrigger : IGameModeContextTrigger
    {
        public abstract IFSMState RetrieveWantedState();
    }
}
