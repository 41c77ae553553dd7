/*
 * End-of-race test menu that pauses the game while shown and resumes it on hide. Its retry action
 * restarts the current game mode only when that mode is a RaceMode. IsShown follows the
 * component's enabled flag.
 */
using Drasario.Common;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Racing.Game;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public class TestRaceEndMenu : IContextualizedMenu<TestRaceEndMenuContext>, IToggleableUI
    {
        public bool IsShown => enabled;
        
        public override void Show()
        {
            PauseManager.Instance?.PauseGame();
            base.Show();
        }

        public override void Hide()
        {
            PauseManager.Instance?.ResumeGame();
            base.Hide();
        }

        [Preserve]
        public void RequestRaceRetry()
        {
            var gameMode = Core.Game.GameModeManager.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;
        
            if ( gameMode != null )
            {
                gameMode.Retry();
            }
        }
    }
}
