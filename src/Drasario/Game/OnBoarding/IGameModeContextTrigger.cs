/*
 * Trigger whose condition is the subclass's IsCorrectGameModeContext test on the current game
 * mode. The condition is false when no GameModeManager instance exists.
 */
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Game.OnBoarding
{
    public abstract class IGameModeContextTrigger : IContextTrigger
    {
        public abstract bool IsCorrectGameModeContext(IGameMode gameMode);

        public override bool EvaluateTriggerCondition()
        {
            if (GameModeManager.HasInstance == false)
            {
                return false;
            }

            // CurrentGameMode is passed as is, so subclasses may receive null.
            return IsCorrectGameModeContext(GameModeManager.Instance.CurrentGameMode);
        }
    }
}
