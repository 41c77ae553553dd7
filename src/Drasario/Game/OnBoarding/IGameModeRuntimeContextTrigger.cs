/*
 * Runtime watcher that waits for the right game mode before attaching subclass-specific hooks.
 * PlugEvents plugs the hooks at once if the current mode already matches, and otherwise subscribes
 * to GameModeStarted. Each later mode start then plugs the hooks for a matching mode or unplugs
 * them for any other. UnplugEvents drops the start subscription and the hooks together.
 */
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeRuntimeContextTrigger : IGenericRuntimeContextTrigger<IGameModeContextTrigger>
    {
        public IGameModeRuntimeContextTrigger(IGameModeContextTrigger contextTrigger)
            : base(contextTrigger)
        {
        }

        private void OnGameModeStarted(IGameMode gameMode)
        {
            if (ContextTrigger == null)
            {
                IDrasarioLogger.LogError<GameTags.OnBoarding>(GetType().Name, "ContextTrigger IS NULL !! This should not happen. This can means there is a subtil problem in event plug / unplug");

                return;
            }

            if (ContextTrigger.IsCorrectGameModeContext(gameMode))
            {
                // Hooks go in before the immediate check, so later events in this mode are also
                // caught.
                PlugGameModeEvents();

                // Trigger directly if it's not instantaneous only
                if (ContextTrigger.IsInstantaneousOnly == false)
                {
                    // Trigger if condition is correct
                    if (ContextTrigger.EvaluateTriggerCondition())
                    {
                        CallTriggerEvent();
                    }
                }
            }
            else
            {
                // A non-matching mode detaches hooks left over from an earlier matching mode.
                UnplugGameModeEvents();
            }
        }

        protected override void PlugEvents()
        {
            // Without a GameModeManager, nothing is subscribed.
            if (GameModeManager.Instance == null)
            {
                return;
            }

            // Check if we are in the correct mode
            if (ContextTrigger.IsCorrectGameModeContext(GameModeManager.Instance.CurrentGameMode))
            {
                // In this branch GameModeStarted is not subscribed, so later mode starts do not
                // re-evaluate this trigger.
                PlugGameModeEvents();
            }
            else
            {
                // The start subscription stays after a match, so every later mode start plugs or
                // unplugs the hooks again.
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
            }
        }

        protected override void UnplugEvents()
        {
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }

            UnplugGameModeEvents();
        }

        /// <summary>
        /// The default hooks are empty; subclasses add their own subscriptions here.
        /// </summary>
        protected virtual void PlugGameModeEvents()
        {
        }

        protected virtual void UnplugGameModeEvents()
        {
        }
    }
}
