/*
 * Raises an onboarding trigger when the current game mode reaches its Stopped state. The
 * definition class holds the condition check and builds the runtime object. The runtime object
 * listens to the game mode manager's stop event while it is plugged in, and on each stop it checks
 * the condition again before firing its trigger event.
 */
using Drasario.Common;

using Drasario.Core.Game;

namespace Drasario.GCU3.Game.OnBoarding
{
    // This context trigger is triggered only when the GameMode game state is stopped
    [MenuPath("GameMode/GameMode stopped")]
    public class GameModeStoppedContextTrigger : Drasario.Game.OnBoarding.IContextTrigger
    {
        public override Drasario.Game.OnBoarding.IRuntimeContextTrigger ConstructRuntime()
        {
            return new GameModeStoppedRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            // With no current game mode the condition is false, so the second check never runs.
            return GameModeManager.Instance.CurrentGameMode != null
                && GameModeManager.Instance.CurrentGameMode.CurrentState == IGameMode.State.Stopped;
        }
    }

    public class GameModeStoppedRuntimeContextTrigger : Drasario.Game.OnBoarding.IGenericRuntimeContextTrigger<GameModeStoppedContextTrigger>
    {
        public GameModeStoppedRuntimeContextTrigger(GameModeStoppedContextTrigger contextTrigger)
            : base(contextTrigger)
        {

        }

        private void OnGameModeStopped(IGameMode gameMode)
        {
            // The stopped game mode passed in is ignored, and the check reads the manager's
            // current game mode instead.
            if(ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        protected override void PlugEvents()
        {
            if (GameModeManager.Instance == null)
                return;

            GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
        }

        protected override void UnplugEvents()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }
        }
    }
}
