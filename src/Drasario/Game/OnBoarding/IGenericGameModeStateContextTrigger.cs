/*
 * Trigger base keyed on a game mode type and an FSM state type. The mode matches when it is a
 * t_gameMode. The condition holds only when the mode matches and the wanted state exists and is
 * active.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.FiniteStateMachine;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGenericGameModeStateContextTrigger<t_gameMode, t_state> : IGameModeStateContextTrigger
        where t_gameMode : IGameMode
        where t_state : IFSMState
    {
        protected abstract bool UseRecursiveStateSearch();

        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            // A null mode fails the is test and so never matches.
            return gameMode is t_gameMode;
        }

        public override bool EvaluateTriggerCondition()
        {
            // Check if it's the correct GameMode
            if (base.EvaluateTriggerCondition() == false)
            {
                return false;
            }

            // The state is fetched fresh on each evaluation.
            IFSMState state = RetrieveWantedState();

            // Verify that we are in the correct state
            return (state != null && state.IsActive);
        }
    }
}
