/*
 * Waits for the result of the device system selection in the two-player flow, then routes to the
 * next screen. Initialize subscribes to the input manager's DeviceSystemSelectionShown event. A
 * true result shows the race mode selection menu, and a false one returns to the play mode
 * selection menu. Either switch method detaches the handler before the menu hides itself.
 * Cancelling goes through OnDeviceAttributionCanceled, which sets the player count back to exactly
 * one.
 */
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Inputs;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Waits for the device selection, then opens the next or the previous menu
    /// </summary>
    public sealed class DeviceAttributionMenu : IEdgeBarsMenu<DeviceAttributionMenuContext>, IToggleableUI
    {
        public void Initialize()
        {
            InputManager.Instance.DeviceSystemSelectionShown += OnDeviceSystemSelectionShown;
        }

        private void OnDeviceSystemSelectionShown(bool correctDevicesRestored)
        {
            // The flag reports whether the expected devices were restored. Hide runs after either
            // switch, so the other menu is already shown when this one closes.
            if (correctDevicesRestored)
            {
                SwitchToNextMenu();
            }
            else
            {
                SwitchToPreviousMenu();
            }

            Hide();
        }

        public void OnDeviceAttributionCanceled()
        {
            // The player count is reset only when an input manager instance exists in the scene;
            // otherwise cancelling changes nothing here.
            if (BaseSceneSingleton<IInputManager>.HasInstance)
            {
                GCU3InputManager.Instance.SetMinMaxPlayerCount(1, 1);
            }
        }

        public void SwitchToPreviousMenu()
        {
            // Detaching here and in SwitchToNextMenu means a later selection event no longer
            // routes through this menu after it has switched.
            InputManager.Instance.DeviceSystemSelectionShown -= OnDeviceSystemSelectionShown;

            BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<TitleScreenMenusContainerModule>(out var raceModeSelectionMenu);
            raceModeSelectionMenu.PrefabInstance.PlayModeSelectionMenu.Show();
        }

        public void SwitchToNextMenu()
        {
            InputManager.Instance.DeviceSystemSelectionShown -= OnDeviceSystemSelectionShown;

            BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<RaceSelectionMenusContainerModule>(out var raceModeSelectionMenu);
            raceModeSelectionMenu.PrefabInstance.RaceModeSelectionMenu.Show();
        }
    }
}
