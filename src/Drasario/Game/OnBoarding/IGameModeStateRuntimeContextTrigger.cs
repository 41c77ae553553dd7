/*
 * Runtime watcher that, inside a matching game mode, subscribes to StateEntered on the state the
 * trigger names. It fires the callback when entering that state satisfies the trigger condition.
 */
using Drasario.Core.FiniteStateMachine;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeStateRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        /// <summary>
        /// Kept so that unplugging detaches from the same state that was subscribed, even if
        /// RetrieveWantedState would now return another.
        /// </summary>
        private IFSMState _fsmState;

        //==============================================================================================
        public IGameModeStateRuntimeContextTrigger(IGameModeStateContextTrigger contextTrigger)
                : base(contextTrigger)
        {
        }

        //==============================================================================================
        private void OnEnterState()
        {
            // Trigger if we are in the fsm state wanted
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        //==============================================================================================
        protected override void PlugGameModeEvents()
        {
            // The cast relies on the constructor accepting only an IGameModeStateContextTrigger.
            _fsmState = (ContextTrigger as IGameModeStateContextTrigger).RetrieveWantedState();

            // With no state there is no subscription, and unplug then has nothing to remove.
            if (_fsmState == null)
            {
                return;
            }

            _fsmState.StateEntered += OnEnterState;
        }

        //==============================================================================================
        protected override void UnplugGameModeEvents()
        {
            if (_fsmState != null)
            {
                _fsmState.StateEntered -= OnEnterState;
                // Clearing the field makes a second unplug do nothing.
                _fsmState = null;
            }
        }
    }
}
