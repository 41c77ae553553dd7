/*
 * Handles missing devices by showing MissingDevicePopup and returns true only if it closes with
 * Accept. A pausable game that is not already paused is paused while the popup is open. A null
 * game mode logs an error and returns false.
 */
using System.Threading.Tasks;
using Drasario.Core.Game;
using Drasario.CoreUI.Popup;
using Drasario.Common;

namespace Drasario.GCU3.Inputs
{
    public sealed class PopupMissingDeviceHandler : IMissingDeviceHandlerProxy
    {
        protected override async Task<bool> _HandleMissingDevices()
        {
            var gameMode = GameModeManager.Instance.CurrentGameMode;
            if (gameMode == null)
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, "Current Game Mode invalid.");
                return false;
            }

            var pause = false;

            // Only pause games
            if (gameMode.IsPausable && (!PauseManager.Instance.IsPaused))
            {
                PauseManager.Instance.PauseGame(true);
                pause = true;
            }

            var result = await PopupManager.Instance.RequestPopup<MissingDevicePopup>();

            // Resuming only when this method did the pausing leaves an existing pause in place.
            if (pause)
            {
                PauseManager.Instance.ResumeGame();
            }
            return result == PopupResult.Accept; 
        }
    }
}
