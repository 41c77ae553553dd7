/*
 * Lets the player choose between splitscreen and playing alone, then prepares the inputs and opens
 * the following menu. OnPlayModeSelected initializes the race mode selection menu with data for
 * the chosen mode in both cases. Splitscreen unpairs every player's devices, requires exactly two
 * players and opens the device attribution menu. Solo pairs every usable device to player 1,
 * requires one player and shows the race mode menu directly. Regaining focus resets the input
 * setup to a single player.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Displays buttons for playing with splitscreen or Alone
    /// </summary>
    public sealed class PlayModeSelectionMenu : IEdgeBarsMenu<PlayModeSelectionMenuContext>, IToggleableUI, IFullScreenMenu
    {
        [SerializeField]
        [Header("PlayMode Selection")]
        private Button _splitscreenButton;
        
        private Action<bool> _playModeSelectedEvent;
        /// <summary>True is Splitscreen, false is Alone</summary>
        public event Action<bool> PlayModeSelected
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still invoked only
                // once per selection.
                _playModeSelectedEvent -= value;
                _playModeSelectedEvent += value;
            }
            remove => _playModeSelectedEvent -= value;
        }

        protected override void OnDestroy()
        {
            _playModeSelectedEvent = null;

            base.OnDestroy();
        }

        public void OnPlayModeSelected(bool splitscreen)
        {
            // If the race selection container is missing, no device is paired and PlayModeSelected
            // is not raised.
            if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out RaceSelectionMenusContainerModule raceSelectionMenusContainer))
            {
                IDrasarioLogger.LogError<GCU3Tags>(GetType().Name, $"Could not find a {nameof(RaceSelectionMenusContainerModule)} in {BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.name}");
                return;
            }

            RaceModeSelectionMenu raceModeSelectionMenu = raceSelectionMenusContainer.PrefabInstance.RaceModeSelectionMenu;
            var data = IRaceSelectionDataModule.ComputeRaceModeSelectionMenuData(splitscreen);
            raceModeSelectionMenu.Initialize(data);
            if (splitscreen)
            {
                foreach (var input in PlayerInput.all)
                {
                    // Unpairing leaves every player slot empty, so device attribution starts with
                    // no devices assigned.
                    input.user.UnpairDevices();
                }

                // The count is set before the device attribution menu is shown.
                // DeviceAttributionUIHandler reads MinPlayerCount to decide on the player 2 slot
                // and on which players to check.
                GCU3InputManager.Instance.SetMinMaxPlayerCount(2, 2);

                BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType(out TitleScreenMenusContainerModule titleScreenMenusContainer);
                DeviceAttributionMenu deviceAttributionMenu = titleScreenMenusContainer.PrefabInstance.DeviceAttributionMenu;
                // Initialize attaches the handler for the device selection result before the menu
                // is shown.
                deviceAttributionMenu.Initialize();
                deviceAttributionMenu.Show();
            }
            else
            {
                PlayerInput player1 = PlayerInput.GetPlayerByIndex(0);

                var devices = InputSystem.devices;
                foreach (var device in devices)
                {
                    bool isDeviceUsable = GCU3InputManager.Instance.IsDeviceUsable(device);
                    if (!isDeviceUsable)
                    {
                        continue;
                    }

                    // In solo mode every usable device, for example several gamepads at once,
                    // drives player 1.
                    InputUser.PerformPairingWithDevice(device, player1.user);

                }
                
                GCU3InputManager.Instance.SetMinMaxPlayerCount(1, 1);

                raceModeSelectionMenu.Show();
            }

            // Subscribers hear the choice only after the next menu has been shown or started.
            _playModeSelectedEvent?.Invoke(splitscreen);
        }
        
        protected override void _OnFocusEnter()
        {
            base._OnFocusEnter();
            // Each time focus returns to this menu, for example after device attribution goes
            // back, the splitscreen setup is undone.
            GCU3InputManager.Instance.SetMinMaxPlayerCount(1, 1);
            GCU3InputManager.Instance.PlayerDevicesHandler.ResetPlayers();
        }
    }
}
