/*
 * Controls racer input blocking and input-device events for a race mode. The constructor looks up
 * the game mode's IRacersManagementModule, so that module must already be registered when this one
 * is built. On start it subscribes to two IInputManager device events, and both Stop and Delete
 * unsubscribe them. Pausing adds a preventer keyed on the GameMode object to every racer's inputs,
 * and resuming removes that same key.
 */
using System.Collections.Generic;
using UnityEngine;

using UnityEngine.InputSystem;

using Drasario.Core.Inputs;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.Game
{
	public class RaceModeInputsManagementModule : IRaceModeInputsManagementModule
    {
        private IRacersManagementModule _racersManagementModule;

        public RaceModeInputsManagementModule(IGameMode gameMode) : base(gameMode)
        {
            if (!GameMode.TryGetFirstModuleOfType(out _racersManagementModule))
            {
                Logger.LogError(this.GetType().Name, "The Game Mode should contain a IRacersManagementModule");
            }
        }

        public override void Delete()
        {
	        base.Delete();
            _racersManagementModule = null;
			ClearInputsEvents();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // GameMode must be a RaceMode here; the as-cast gives null for any other mode and the
            // RaceModeData access then throws.
            int localPlayerCount = (GameMode as RaceMode).RaceModeData.GetLocalPlayerCount();
            SetupInputs(localPlayerCount);
        }

        public override void OnGameModeStop()
        {
            base.OnGameModeStop();

            ClearInputsEvents();
        }

        public override void OnGameModePaused()
        {
            base.OnGameModePaused();
            DisableRacersInputs();
        }

        public override void OnGameModeResumed()
        {
            base.OnGameModeResumed();
            EnableRacersInputs();
        }

        public void EnableRacersInputs()
        {
            // Removes only the preventer keyed on GameMode, the key DisableRacersInputs adds, so
            // preventers added under other keys stay in effect.
            _racersManagementModule.RemovePreventerToAllInputsForAllRacers(GameMode, IRacersManagementModule.PreventerApplier.All);
        }

        public void DisableRacersInputs()
        {
            _racersManagementModule.AddPreventerToAllInputsForAllRacers(GameMode, IRacersManagementModule.PreventerApplier.All);
        }

        /// <summary>
        /// Does nothing in this class; a subclass can override it to leave the race when too few
        /// devices remain.
        /// </summary>
        protected virtual void ReturnToMainMenu()
        {

        }

        private void SetupInputs(int localPlayerCount)
        {
	        SetupInputsEvents();
		}
		
        private void SetupInputsEvents()
        {
	        IInputManager inputManager = IInputManager.Instance;
	        if (inputManager != null)
	        {
		        inputManager.DeviceSystemSelectionShown += OnDeviceSystemSelectionShown;
				inputManager.DeviceAvailabilityChangedEvent += OnDeviceAvailabilityChanged;
            }
        }

        /// <summary>
        /// Called from both OnGameModeStop and Delete; removing a handler that is not subscribed
        /// leaves a C# event unchanged, so the second call has no effect.
        /// </summary>
        private void ClearInputsEvents()
        {
	        IInputManager inputManager = IInputManager.Instance;
	        if (inputManager != null)
	        {
		        inputManager.DeviceSystemSelectionShown -= OnDeviceSystemSelectionShown;
				inputManager.DeviceAvailabilityChangedEvent -= OnDeviceAvailabilityChanged;
            }
        }

        private void OnDeviceSystemSelectionShown(bool correctDevicesRestored)
        {
	        if (!correctDevicesRestored)
	        {
		        // No device available and the selection as been shown on the ui -> no choice for the user !
		        IInputManager inputDevicesManager = IInputManager.Instance;
				// InputSystem.devices counts every device the Input System knows, keyboards and
				// mice included, not only gamepads.
				int currentDevicesCount = UnityEngine.InputSystem.InputSystem.devices.Count;
				
				var raceModeData = (GameMode as RaceMode).RaceModeData;
				// Leaves only when all three hold: with 2 local players and 1 device, an active
				// local multiplayer race calls ReturnToMainMenu, while a paused or single-player
				// race does not.
				if (currentDevicesCount < raceModeData.GetLocalPlayerCount() && raceModeData.IsLocalMultiplayer() && GameMode.CurrentState == IGameMode.State.Active)
				{
                    Debug.Log("IRaceMode : OnDeviceSystemSelectionShown() : Exit game mode because not enough pad to continue");
                    ReturnToMainMenu();
				}
	        }
        }

        private void OnDeviceAvailabilityChanged(bool available)
        {
            // Nothing happens when no MenuContextManager instance exists.
            if (!MenuContextManager.HasInstance)
            {
                return;
            }

	        List<System.Type> contextListToExclude = new List<System.Type>();
	        contextListToExclude.Add(typeof(MenuContext));
	        MenuContextManager.Instance.GetLastContextType(contextListToExclude);
        }
    }
}
