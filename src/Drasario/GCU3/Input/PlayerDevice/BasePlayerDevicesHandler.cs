using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.InputSystem.Utilities;


namespace Drasario.GCU3.Input.PlayerDevice
{
    /// <summary>
    /// Base class aimed to be drived by inherited classes, that will implement all strategies from game to game
    /// </summary>
    public abstract class BasePlayerDevicesHandler : IPlayerDevicesHandler, IDisposable
    {
        #region Private Members

        /// <summary>
        /// Seconds that a required player must stay without a usable device before recovery is
        /// tried. The counter restarts whenever every required player has one again.
        /// </summary>
        private const float TOTAL_TIME_BEFORE_TRYING_TO_FIX_MISSING_DEVICE = 2.0f;


        private Drasario.GCU3.Inputs.GCU3InputManager _gcu3InputManager;

        private Drasario.GCU3.Inputs.IMissingDeviceHandlerProxy _missingDeviceHandlerProxy;

        private float _timeBeforeTryingToFixMissingDevice = 0.0f;
        private bool _missingDeviceHandlingInProgress = false;

        private System.Action<bool> _missingDevicesHandlingFinishedEvent;
        #endregion


        #region Public Members

        /// <summary>
        /// To fix missing devices, this method should be overrided to implement the right process (UI or not ...)
        /// </summary>
        /// <returns></returns>
        public abstract Task TryToFixMissingDevices();


        /// <summary>
        /// Return the input manager given to the constructor of the class. Might be useful to access common data
        /// </summary>
        public Drasario.GCU3.Inputs.GCU3InputManager GCU3InputManager
        {
            get { return _gcu3InputManager; }
        }


        /// <summary>
        /// Invoked when IPlayerDevicesHandler.TryToFixMissingDevices() has finished handling devices (could be stopeed if context changed, or to deal with new missing devices)
        /// True if missing devices are properly handled, false otherwise
        /// </summary>
        public event System.Action<bool> MissingDevicesHandlingFinished
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still held once, so
                // it runs once per finished recovery.
                _missingDevicesHandlingFinishedEvent -= value;
                _missingDevicesHandlingFinishedEvent += value;
            }
            remove
            {
                _missingDevicesHandlingFinishedEvent -= value;
            }
        }
        #endregion


        #region Protected Members
        protected Drasario.GCU3.Inputs.IMissingDeviceHandlerProxy MissingDeviceHandlerProxy
        {
            get { return _missingDeviceHandlerProxy; }
        }

        protected bool MissingDeviceHandlingInProgress
        {
            get { return _missingDeviceHandlingInProgress; }
        }
        #endregion


        #region Constructors

        /// <summary>
        /// The InputManager singleton must already exist and be a GCU3InputManager here. Otherwise
        /// the subscriptions below throw. Dispose undoes them.
        /// </summary>
        protected BasePlayerDevicesHandler(Drasario.GCU3.Inputs.IMissingDeviceHandlerProxy proxy)
        {
            _gcu3InputManager = Drasario.Core.Inputs.InputManager.Instance as Drasario.GCU3.Inputs.GCU3InputManager;
            _gcu3InputManager.ActiveDeviceDisconnectedEvent += OnActiveDeviceDisconnected;
            _gcu3InputManager.ActiveDeviceReconnectedEvent += OnActiveDeviceReconnected;
            _missingDeviceHandlerProxy = proxy;
        }
        #endregion


        #region IDisposable
        public virtual void Dispose()
        {
            if (_gcu3InputManager != null)
            {
                _gcu3InputManager.ActiveDeviceDisconnectedEvent -= OnActiveDeviceDisconnected;
                _gcu3InputManager.ActiveDeviceReconnectedEvent -= OnActiveDeviceReconnected;
                _gcu3InputManager = null;
            }

            _missingDeviceHandlerProxy = null;
        }
        #endregion


        #region IPlayerDeviceHandler implementation
        public virtual void Init()
        {
        }

        /// <summary>
        /// Called every frame. While a recovery task is running, no new one is started, so at most
        /// one runs at a time.
        /// </summary>
        public void Update()
        {
            if (_missingDeviceHandlingInProgress == false)
            {
                bool shouldBeCalled = this.CheckIfMissingHandlerShouldBeCalled();
                if (shouldBeCalled == true)
                {
                    this.HandleMissingDevices();
                }
            }
        }

        public virtual void ResetPlayers()
        {
            // The first usable device goes to player 0 and the other players are removed. Then
            // every usable device is paired to player 0 as well.
            AssignFirstDevicesToPlayerOne(true);
            AssignAllDevicesToPlayerOne();
        }

        /// <summary>
        /// Used to determine if one device is usable regarding the game/project specificies regarding this dvice. Like for GCU, don't know why not all devices could be used
        /// </summary>
        /// <param name="device"></param>
        /// <returns></returns>
        public virtual bool IsDeviceUsable(InputDevice device)
        {
            // Touchscreens and joysticks never count as usable, so they are never auto-paired and
            // never satisfy the missing-device check.
            return (device is Touchscreen == false && device is Joystick == false);
        }
        #endregion


        #region Protected Members

        /// <summary>
        /// The in-progress flag is cleared only after the awaited task completes normally. Update
        /// polls it to avoid starting overlapping recoveries.
        /// </summary>
        private async void HandleMissingDevices()
        {
            _missingDeviceHandlingInProgress = true;

            await TryToFixMissingDevices();

            _missingDeviceHandlingInProgress = false;
        }


        protected void AssignAllDevicesToPlayerOne()
        {
            ReadOnlyArray<InputDevice> allDevices = InputSystem.devices;
            int allDevicesCount = allDevices.Count;

            // Every valid user is unpaired first, so a device held by another player can move to
            // player 0 cleanly.
            foreach (PlayerInput playerInput in PlayerInput.all)
            {
                if (playerInput != null && playerInput.user.valid)
                    playerInput.user.UnpairDevices();
            }

            // Every usable device goes to player 0. Only the first call can join the player; later
            // calls add devices to it.
            for(int i = 0; i < allDevicesCount; i++)
            {
                InputDevice device = allDevices[i];
                if(IsDeviceUsable(device))
                {
                    AssignDeviceToPlayer(device, 0);
                }
            }

            // destroy players with index 1 to n
            for (int i = 1; i < PlayerInput.all.Count; i++)
            {
                // Destroy is deferred to the end of the frame, so PlayerInput.all keeps these
                // entries and the indices stay stable during this loop.
                UnityEngine.Object.Destroy(PlayerInput.all[i].gameObject);
            }
        }

        /// <summary>
        /// Only the first usable device in InputSystem.devices order is paired. If none is usable,
        /// nothing is paired, but other players are still removed when asked.
        /// </summary>
        protected void AssignFirstDevicesToPlayerOne(bool removeOtherPlayers)
        {
            ReadOnlyArray<InputDevice> allDevices = InputSystem.devices;
            int allDevicesCount = allDevices.Count;

            for (int i = 0; i < allDevicesCount; i++)
            {
                InputDevice device = allDevices[i];

                if (IsDeviceUsable(device))
                {
                    AssignDeviceToPlayer(device, 0);
                    break;
                }
            }


            // destroy other instances of PlayerInput (owner of devices)
            if (removeOtherPlayers)
            {
                for (int i = 1; i < PlayerInput.all.Count; i++)
                {
                    UnityEngine.Object.Destroy(PlayerInput.all[i].gameObject);
                }
            }
        }

        /// <summary>
        /// With no player at this index, a player is joined already paired with the device.
        /// Otherwise the device is added to the existing player.
        /// </summary>
        protected void AssignDeviceToPlayer(InputDevice device, int playerIndex)
        {
            PlayerInput existingPlayer = PlayerInput.GetPlayerByIndex(playerIndex);

            // When in an unpair-ed state, this code prevent the "authorization" by re-enabling the PlayerInput
            if (existingPlayer == null)
            {
                // A player hasn't been created yet
                // Players are pre-created in scene, but until InputUser is created by PlayerInputManager, all player are null

                if (PlayerInputManager.instance == null)
                    throw new System.NullReferenceException("AssignDeviceToPlayer is being called even though there is no PlayerInputManager. Check what is happening !");

                // The index is used both as player index and split-screen index.
                existingPlayer = PlayerInputManager.instance.JoinPlayer(playerIndex, playerIndex, pairWithDevice: device);

                // Let the chokeline control know that the device is in use now and for what player
                _gcu3InputManager.FirePlayerInputDeviceUpdate(existingPlayer, device);

                if (existingPlayer == null)
                {
                    Drasario.Common.IDrasarioLogger.LogError<GCU3Tags>("Device " + device.name + " fail to connect.");
                    return;
                }

                // Forcing character as a child of the inputManager
                existingPlayer.transform.SetParent(Core.Inputs.InputManager.Instance.transform);
            }
            else
            {
                existingPlayer.GetComponent<EventSystem>().enabled = true;


                /*
                 * Context for the workaround of this issue "PlayerInput.user is invalid upon re-join of a device that was paired earlier"
                 *
                 * All of this mess is caused by the Action of connecting back (or for the first time) a DirectInput device. This appends since 2019 LTS IS upgrade.
                 *
                 * From what I've reproduce between GCU 2.1.5.0 and 3.2.3.1, the connection event is bind differently and cause the correct setting to not be set-up.
                 * The issue happen because the InputUser bounded to the device is null/invalid, and then never re-allocated. The workaround here is to re-enable the entire PlayerInput, these it's only working for DirectInput devices (rewired/steam) because for OS device the inputUser is re-allocated correctly. The OnDeviceEvent are a bit different there.
                 * 
                 * Other things tested but not working :
                 * - Action.Reset()
                 * - inputUser.UnpairDevices
                 * - Bind for event InputUser.onUserAccountChanged, never called/triggered on issue.
                 * - Bind for event InputUser.listenForUnpairedDeviceActivity, never called/triggered on issue.
                 * - Bind for event InputDeviceChange.reconnected, as well as InputDeviceChange.added,
                 * - Bind for event inputUser.onUnpairedDeviceUsed or PlayerInput input.OnDeviceLost,input.OnDeviceRegained, because Action is present, only user is invalid
                 * As a note, when using a messy approach (hacky and ugly) to get the input pair setting back to a valid state, it's breaking the object input since there is no way to clear those.
                 */
                if (existingPlayer.user.valid == false)
                {
                    Drasario.Common.IDrasarioLogger.Log<GCU3Tags>($"{nameof(AssignDeviceToPlayer)}(device: {device}, playerIndex: {playerIndex}) : the user is invalid, work around the issue of reallocating the user. PlayerInput has {existingPlayer.devices.Count} devices while there are {InputUser.GetUnpairedInputDevices().Count} unpaired devices.");
                    // Toggling the component off and on is what makes the PlayerInput allocate a
                    // new user, as described above.
                    existingPlayer.enabled = false;
                    existingPlayer.enabled = true;
                }
                else
                {
                    // With the None option the device is added and the user keeps the devices it
                    // already has.
                    InputUser.PerformPairingWithDevice(device, existingPlayer.user, InputUserPairingOptions.None);

                    _gcu3InputManager.FirePlayerInputDeviceUpdate(existingPlayer, device);
                }
            }
        }

        protected void FireMissingDevicesHandlingFinished(bool result)
        {
            _missingDevicesHandlingFinishedEvent?.Invoke(result);
        }


        /// <summary>
        /// The checks run in this order. The timer is reset only when no required player lacks a
        /// device, so the wait is measured from when a device first went missing.
        /// </summary>
        protected virtual bool CheckIfMissingHandlerShouldBeCalled()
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
                _timeBeforeTryingToFixMissingDevice = 0;
                return false;
            }

            if (CheckIfWaitingTimeIsDone() == false)
            {
                return false;
            }

            return true;
        }


        protected virtual bool CheckIfPlayersWithoutDevices()
        {
            // Only indices below MinPlayerCount are required. With MinPlayerCount 2, players 0 and
            // 1 are checked, and an absent player counts as lacking a device.
            for (int i = 0; i < _gcu3InputManager.MinPlayerCount; i++)
            {
                PlayerInput playerInput = PlayerInput.GetPlayerByIndex(i);
                if (DoesPlayerHaveUsableDevice(playerInput) == false)
                {
                    Drasario.Common.IDrasarioLogger.Log<GCU3Tags>($"{nameof(CheckIfPlayersWithoutDevices)} MinPlayerCount {_gcu3InputManager.MinPlayerCount}. Player Index {i} is without usable device {playerInput}");
                    return true;
                }
            }
            return false;
        }

        protected bool CheckIfWaitingTimeIsDone()
        {
            // Frame time accumulates. At 60 fps, reaching 2.0 seconds takes about 120 frames.
            _timeBeforeTryingToFixMissingDevice += Time.deltaTime;

            if (_timeBeforeTryingToFixMissingDevice >= TOTAL_TIME_BEFORE_TRYING_TO_FIX_MISSING_DEVICE)
            {
                ResetTimeBeforeFix();
                return true;
            }

            return false;
        }

        protected void ResetTimeBeforeFix()
        {
            _timeBeforeTryingToFixMissingDevice = 0.0f;
        }

        protected bool CheckIfMenuContextBlockPopup()
        {
            Type lastContextType = Core.UI.MenuContextManager.Instance.GetLastContextType();

            if (lastContextType == typeof(Drasario.GCU3.Inputs.MissingDevicePopupContext) ||
                lastContextType == typeof(Drasario.GCU3.UI.DeviceAttributionMenuContext))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only players that exist, have a valid user and hold zero devices are unpaired. Null or
        /// invalid players are left as they are.
        /// </summary>
        protected void CleanPlayerWithoutDevice()
        {
            for(int i = 0; i < _gcu3InputManager.MinPlayerCount; i++)
            {
                PlayerInput playerInput = PlayerInput.GetPlayerByIndex(i);

                if(playerInput != null)
                {
                    if(playerInput.user.valid)
                    {
                        if(playerInput.devices.Count <= 0)
                        {
                            Drasario.Common.IDrasarioLogger.Log<GCU3Tags>($"UnpairDevices for player {i}.");

                            playerInput.user.UnpairDevices();
                        }
                    }
                }
            }
        }

        protected void AssignDeviceToPlayerWithoutDevice(InputDevice device)
        {
            // The device goes to the lowest index below MaxPlayerCount whose player lacks a usable
            // device. If every player has one, nothing changes.
            for (int i = 0; i < _gcu3InputManager.MaxPlayerCount; i++)
            {
                PlayerInput playerInput = PlayerInput.GetPlayerByIndex(i);

                if (DoesPlayerHaveUsableDevice(playerInput) == false)
                {
                    if (playerInput != null)
                    {
                        // This drops the player's unusable devices, such as a touchscreen, so the
                        // new device is its only pairing.
                        if (playerInput.user.valid)
                            playerInput.user.UnpairDevices();
                    }

                    AssignDeviceToPlayer(device, i);

                    return;
                }
            }
        }

        private bool DoesPlayerHaveUsableDevice(PlayerInput playerInput)
        {
            if (playerInput == null)
                return false;

            if (playerInput.devices.Count == 0)
                return false;

            // The result is true if at least one paired device is usable.
            bool deviceUsable = false;
            foreach (InputDevice device in playerInput.devices)
            {
                deviceUsable |= IsDeviceUsable(device);
            }

            return deviceUsable;
        }

        protected virtual void OnActiveDeviceDisconnected(InputDevice device)
        {
            RefreshMainDevice();
        }
        protected virtual void OnActiveDeviceReconnected(InputDevice device)
        {
            RefreshMainDevice();
        }
        #endregion


        private void RefreshMainDevice()
        {
            // Returns quietly when any of the three singletons is missing, as can happen during
            // scene loading or teardown.
            if (!Core.Inputs.DrasarioPlayerInputManager.HasInstance || !BaseSceneSingleton<Core.Inputs.IInputManager, SingletonNotAutoCreatable>.HasInstance || !BaseSceneSingleton<Core.Inputs.InputActionSpriteManager, SingletonNotAutoCreatable>.HasInstance)
                return;

            ReadOnlyArray<InputDevice> allDevices = InputSystem.devices;


            var player0 = PlayerInput.GetPlayerByIndex(0);
            InputDevice mainDevice = ((Core.Inputs.IInputManager)GCU3.Inputs.GCU3InputManager.Instance).MainDevice;


            int allDevicesCount = allDevices.Count;
            for (int i = 0; i < allDevicesCount; i++)
            {
                InputDevice device = allDevices[i];

                if (GCU3.Inputs.GCU3InputManager.Instance.IsDeviceUsable(device))
                {
                    PlayerInput playerInput = PlayerInput.FindFirstPairedToDevice(device);

                    // Only devices paired to player 0 can become the main device.
                    if (playerInput == null || playerInput != player0)
                        continue;

                    // A device matching the current main only gets its sprites refreshed, and the
                    // scan continues. The first other device in list order that passes
                    // CanHandleDevice then becomes main.
                    if (device == mainDevice)
                    {
                        // Just in case, we need it before anything. guessing there might still be issue at init.
                        BaseSceneSingleton<Core.Inputs.InputActionSpriteManager, SingletonNotAutoCreatable>.Instance.RequestRefreshForDevice(device);
                    }
                    else if (CanHandleDevice(device) == true)
                    {                        
                        Core.Inputs.DrasarioPlayerInputManager.Instance.ChangeMainDevice(device, playerInput);
                        GCU3.Inputs.GCU3InputManager.Instance.ChangeMainDevice(device);
                        BaseSceneSingleton<Core.Inputs.InputActionSpriteManager, SingletonNotAutoCreatable>.Instance.RequestRefreshForDevice(device);

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Subclasses can override this to restrict which devices may become the main device.
        /// </summary>
        protected virtual bool CanHandleDevice(InputDevice device)
        {
            return true;
        }
    }
}
