/*
 * Base for events that react to game mode changes: Activate attaches the subclass's start and stop
 * handlers to the scene GameModeManager, and Deactivate detaches them. Activate needs a manager
 * instance to exist. Deactivate checks HasInstance first, so it can still clear the active flag
 * after the manager is gone.
 */
using Drasario.Core.Game;

namespace Drasario.GCU3.Analytics
{
    public abstract class IBaseGameModeChangedAnalyticsEvent : IBaseAnalyticsEvent
    {
        protected abstract void OnGameModeStarted(IGameMode gameMode);
        protected abstract void OnGameModeStopped(IGameMode gameMode);

        public override void Activate()
        {
            base.Activate();
            
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStarted;
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
        }

        public override void Deactivate()
        {
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
            }
            
            base.Deactivate();
        }
    }
}
