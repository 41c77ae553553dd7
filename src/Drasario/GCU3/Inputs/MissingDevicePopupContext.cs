/*
 * Modal menu context, with back enabled, that decides what cancelling MissingDevicePopup means. If
 * every player index below MinPlayerCount has a PlayerInput holding some device, cancel is turned
 * into accepting the popup. Otherwise, when the current game mode has a race selection data
 * module, the popup is cancelled. In split screen the game then returns to split-screen selection.
 */
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI.Popup;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;

namespace Drasario.GCU3.Inputs
{
    public sealed class MissingDevicePopupContext : IPopupMenuContext
    {
        public MissingDevicePopupContext(BaseUIHandler handler, MenuContext ownerContext = null, bool isPopupGameDriven = false) : base(handler,ownerContext, isPopupGameDriven)
        {
            IsUsingBack = true;
            _IsModal = true;
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            var popup = Handler?.GetComponent<MissingDevicePopup>();

            if (popup != null)
            {
                popup.Cancel();
            }

            // For example, with MinPlayerCount 2, player 0 holding a device while player 1 has no
            // PlayerInput or no device makes this false.
            bool allPlayerHaveDevice = true;
            for(int i = 0; i < GCU3InputManager.Instance.MinPlayerCount; i++)
            {
                var playerInput = PlayerInput.GetPlayerByIndex(i);
                if(playerInput == null)
                {
                    allPlayerHaveDevice = false;
                    break;
                }

                if (playerInput.GetDevice<InputDevice>() == null)
                {
                    allPlayerHaveDevice = false;
                    break;
                }
            }

            if(allPlayerHaveDevice)
            {
                ((IPopup)popup).OnAccept();
                base._OnCancel(eventData); 
            }
            else
            {
                var gameMode = GameModeManager.Instance.CurrentGameMode;
                // Without a race selection module neither branch closes the popup, so it stays
                // open.
                if (gameMode.TryGetFirstModuleOfType<IRaceSelectionDataModule>(out var selectionDataModule))
                {
                    ((IPopup)popup).OnCancel();
                    base._OnCancel(eventData);

                    if (selectionDataModule.IsSplitscreen)
                    {
                        selectionDataModule.ReturnToSplitScreenSelection();
                    }
                }
            }
        }
    }
}
