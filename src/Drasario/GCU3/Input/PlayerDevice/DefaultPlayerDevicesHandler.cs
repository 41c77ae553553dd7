/*
 * Pairs input devices with players for a default setup. At init it waits for a PlayerInputManager
 * and gives every usable device to player one; if no devices exist yet, it pairs the first usable
 * device that attaches later. An unpaired device that presses a button goes to player zero when at
 * most one player is allowed, and otherwise to the first player without a usable device.
 * Missing-device handling is delegated to the proxy, and on failure the game falls back to one
 * player holding the first usable device.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;


namespace Drasario.GCU3.Input.PlayerDevice
{
    public class DefaultPlayerDevicesHandler : BasePlayerDevicesHandler
    {
        #region Constructors
        /// <summary>
        /// The parameterless constructor gets its proxy from ProxyActivator keyed on this type;
        /// otherwise both constructors behave the same.
        /// </summary>
        public DefaultPlayerDevicesHandler() : base(Drasario.Common.ProxyActivator.Create<Drasario.GCU3.Inputs.IMissingDeviceHandlerProxy>(typeof(DefaultPlayerDevicesHandler)))
        {
            Core.Inputs.InputManager.Instance.DeviceButtonPressed += OnDevicePressed;
        }

        public DefaultPlayerDevicesHandler(Drasario.GCU3.Inputs.IMissingDeviceHandlerProxy proxy) : base(proxy)
        {
            Core.Inputs.InputManager.Instance.DeviceButtonPressed += OnDevicePressed;
        }
        #endregion


        #region IPlayerDevicesHandler implementation

        public override void Init()
        {
            // The task is not awaited, so Init returns at once and devices are attached on a later
            // frame, once PlayerInputManager.instance exists.
            AttachDevicesWhenPossible();
        }

        /// <summary>
        /// Default ignore the missing devices fixing process (even if handled). It will set randomly the first device to player one
        /// </summary>
        /// <returns></returns>
        public override async Task TryToFixMissingDevices()
        {
            // Unpairs valid users among the first MinPlayerCount players who hold no devices
            // before the proxy runs.
            CleanPlayerWithoutDevice();

            // add event listening in case device is detached during process
            Core.Inputs.InputManager.Instance.ActiveDeviceDetachedEvent += OnDeviceDetached;

            // While the proxy awaits, every detach unpairs players left empty again; the handler
            // is removed as soon as the proxy returns.
            bool result = await MissingDeviceHandlerProxy.HandleMissingDevices();
            Core.Inputs.InputManager.Instance.ActiveDeviceDetachedEvent -= OnDeviceDetached;


            // On failure the game drops to exactly one player: min and max become 1, player one
            // gets the first usable device and every other PlayerInput object is destroyed.
            if (result == false)
            {
                GCU3InputManager.SetMinMaxPlayerCount(1, 1);
                AssignFirstDevicesToPlayerOne(true);
            }

            FireMissingDevicesHandlingFinished(result);
        }

        /// <summary>
        /// The timer restarts whenever every required player has a usable device, so a gap must
        /// persist through consecutive Update calls for two seconds, about 120 frames at 60 fps,
        /// before handling starts.
        /// </summary>
        protected override bool CheckIfMissingHandlerShouldBeCalled()
        {
            if (BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.HasInstance == false)
            {
                return false;
            }

            Core.Game.GameModeManager gameModeManager = BaseSceneSingleton<Core.Game.GameModeManager, SingletonNotAutoCreatable>.Instance;
            if (gameModeManager.CurrentGameMode == false || gameModeManager.CurrentGameMode.CurrentState != Core.Game.IGameMode.State.Active)
            {
                return false;
            }

            if (MissingDeviceHandlerProxy.MissingDeviceHandlingInProgress == true)
            {
                return false;
            }

            if (CheckIfMenuContextBlockPopup() == true)
            {
                return false;
            }

            if (CheckIfPlayersWithoutDevices() == false)
            {
                ResetTimeBeforeFix();
                return false;
            }

            if (CheckIfWaitingTimeIsDone() == false)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region Private Members

        /// <summary>
        /// Workaround: attaches the devices once the PlayerInputManager exists.
        /// </summary>
        /// <returns></returns>
        private async Task AttachDevicesWhenPossible()
        {
            while (UnityEngine.InputSystem.PlayerInputManager.instance == null)
                await Task.Yield();

            AssignAllDevicesToPlayerOne();

            // This counts all devices, not usable ones, so a device list holding only touchscreens
            // or joysticks does not start the listener.
            if (UnityEngine.InputSystem.InputSystem.devices.Count == 0)
            {
                Drasario.Common.IDrasarioLogger.Log<GCU3Tags>($"{nameof(DefaultPlayerDevicesHandler)}::{nameof(Init)} : No devices, listen to ActiveDeviceAttachedEvent to pair as soon as possible.");
                Core.Inputs.InputManager.Instance.ActiveDeviceAttachedEvent += OnFirstDeviceAttachedAfterInit;
            }

            CleanPlayerWithoutDevice();
        }

        private void OnFirstDeviceAttachedAfterInit(InputDevice device)
        {
            // An unusable device keeps the subscription alive; only the first usable device is
            // paired, because the handler then unsubscribes itself.
            if (IsDeviceUsable(device) == false)
                return;

            Drasario.Common.IDrasarioLogger.Log<GCU3Tags>($"{nameof(DefaultPlayerDevicesHandler)}::{nameof(OnFirstDeviceAttachedAfterInit)} : assigning {device} to player 0.");

            Core.Inputs.InputManager.Instance.ActiveDeviceAttachedEvent -= OnFirstDeviceAttachedAfterInit;
            AssignDeviceToPlayer(device, 0);
        }

        private void OnDevicePressed(InputDevice device)
        {
            // Prevents the device from being assigned if it is already paired
            // - otherwise the track editor player is not created
            if (PlayerInput.FindFirstPairedToDevice(device) != null)
                return;

            if (IsDeviceUsable(device) == false)
                return;

            // With MaxPlayerCount of 0 or 1, every new device joins player zero's existing pairing
            // instead of replacing it.
            if (GCU3InputManager.MaxPlayerCount <= 1)
            {
                AssignDeviceToPlayer(device, 0);
            }
            else
            {
                AssignDeviceToPlayerWithoutDevice(device);
            }
        }

        private void OnDeviceDetached(InputDevice device)
        {
            CleanPlayerWithoutDevice();
        }

        protected override void OnActiveDeviceReconnected(InputDevice device)
        {
            // Direct re-pairing happens only with a single PlayerInput; the base call then
            // refreshes the main device in all cases.
            if (PlayerInput.all.Count == 1)
            {
                PlayerInput player = PlayerInput.GetPlayerByIndex(0);
                InputUser.PerformPairingWithDevice(device, player.user, InputUserPairingOptions.None);

                Drasario.Common.IDrasarioLogger.Log<Drasario.GCU3.GCU3Tags.Input>($"Device paired back: {device}");
            }

            base.OnActiveDeviceReconnected(device);
        }

        #endregion
    }
}
