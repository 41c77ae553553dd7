/*
 * Extends Unity's PlayerInputManager to track two things for each joined player: the EventSystem
 * on its GameObject and one "main device" chosen from its paired devices. Awake subscribes to
 * player join and leave and to the global Input System action and device changes. Dispose removes
 * those subscriptions and drops the maps, so tracking runs between these two calls. When an action
 * on a non-axis control is performed, the device behind it becomes the owning player's main device
 * unless that player is in the preventer, and MainDeviceChangedForPlayer subscribers are told.
 * Disconnecting or removing a player's current main device clears it and raises the event with a
 * null device.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// Same as default PlayerInputManager, with some related functionalities to MainDevice and EventSystem management.
    /// </summary>
    public class DrasarioPlayerInputManager : PlayerInputManager
    {
        /// <summary>
        /// Gets an entry in OnPlayerJoined only when the joined player's GameObject carries an
        /// EventSystem; entries are removed per player in OnPlayerLeft.
        /// </summary>
        private Dictionary<PlayerInput, EventSystem> _playerEventSystemMap = new Dictionary<PlayerInput, EventSystem>();
        /// <summary>
        /// A value can be null when a player joined with no paired device; GetActiveDeviceForPlayer
        /// fills a missing entry with the first paired device.
        /// </summary>
        private Dictionary<PlayerInput, InputDevice> _playerMainDeviceMap = new Dictionary<PlayerInput, InputDevice>();
        /// <summary>
        /// Created by the first AddMainDeviceChangeOnActionPreventer call. Players it contains keep
        /// their main device when they perform actions, but ChangeMainDevice still applies to them.
        /// </summary>
        private Preventer<PlayerInput> _changePlayerMainDeviceOnActionChangedPreventer;
        private Action<InputDevice, PlayerInput> _mainDeviceChangedForPlayerEvent;

        public static bool HasInstance => PlayerInputManager.instance != null;
        /// <summary>
        /// Falls back to a scene search while the base singleton is unset; if the base instance is
        /// not this subclass, the cast yields null.
        /// </summary>
        public static DrasarioPlayerInputManager Instance
        {
            get
            {
                if (PlayerInputManager.instance == null)
                {
                    return FindFirstObjectByType<DrasarioPlayerInputManager>();
                }

                return PlayerInputManager.instance as DrasarioPlayerInputManager;
            }
        }

        public Dictionary<PlayerInput, EventSystem> PlayerEventSystemMap => _playerEventSystemMap;
        public Dictionary<PlayerInput, InputDevice> PlayerMainDeviceMap => _playerMainDeviceMap;

        public event Action<InputDevice, PlayerInput> MainDeviceChangedForPlayer
        {
            add
            {
                // Removing before adding stops a handler from being registered twice, so
                // subscribing the same delegate repeatedly still gives one call per change.
                _mainDeviceChangedForPlayerEvent -= value;
                _mainDeviceChangedForPlayerEvent += value;
            }
            remove => _mainDeviceChangedForPlayerEvent -= value;
        }

        /// <summary>
        /// Both maps are null after this call, so the lookups and handlers that read them must not
        /// run again afterwards.
        /// </summary>
        public void Dispose()
        {
            onPlayerJoined -= OnPlayerJoined;
            onPlayerLeft -= OnPlayerLeft;

            if (_playerEventSystemMap != null)
            {
                _playerEventSystemMap.Clear();
                _playerEventSystemMap = null;
            }

            if (_playerMainDeviceMap != null)
            {
                _playerMainDeviceMap.Clear();
                _playerMainDeviceMap = null;
            }

            if (_changePlayerMainDeviceOnActionChangedPreventer != null)
            {
                _changePlayerMainDeviceOnActionChangedPreventer.Delete();
                _changePlayerMainDeviceOnActionChangedPreventer = null;
            }

            _mainDeviceChangedForPlayerEvent = null;

            InputSystem.onActionChange -= OnActionChange;
            InputSystem.onDeviceChange -= OnDeviceChange;
        }

        protected void Awake()
        {
            onPlayerJoined += OnPlayerJoined;
            onPlayerLeft += OnPlayerLeft;

            InputSystem.onActionChange += OnActionChange;
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        public EventSystem GetEventSystemForDevice(InputDevice inputDevice)
        {
            foreach (var keyValue in _playerEventSystemMap)
            {
                PlayerInput player = keyValue.Key;
                // Compares references against each player's paired devices, and the first match in
                // dictionary enumeration order wins. Players without an EventSystem entry are
                // never matched.
                bool deviceFound = Array.Find(player.devices.ToArray(), i => i == inputDevice) != null;
                if (deviceFound)
                {
                    return keyValue.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Example: player 1 is paired with a gamepad and then a keyboard and has no map entry; the
        /// gamepad (devices[0]) is returned and stored, so later action-driven changes start from
        /// it.
        /// </summary>
        public InputDevice GetActiveDeviceForPlayer(int playerIndex)
        {
            PlayerInput playerInput = GetPlayerInputFromPlayerIndex(playerIndex);
            if (playerInput == null || playerInput.devices.Count == 0)
            {
                IDrasarioLogger.LogWarning<CoreTags.Inputs>($"Couldn't find attached device for player index {playerIndex}");
                return null;
            }

            if (!_playerMainDeviceMap.TryGetValue(playerInput, out InputDevice device))
            {
                device = playerInput.devices[0];
                _playerMainDeviceMap[playerInput] = device;
            }

            return device;
        }

        /// <summary>
        /// Unlike GetEventSystemForDevice, this scans every PlayerInput and matches by deviceId, so
        /// it also finds players without an EventSystem. It logs an error and returns null when no
        /// player owns the device.
        /// </summary>
        public PlayerInput GetPlayerForDevice(InputDevice inputDeviceToSearch)
        {
            foreach (PlayerInput player in PlayerInput.all)
            {
                if (player.devices.Count > 0)
                {
                    foreach(InputDevice inputDevice in player.devices)
                    {
                        if (inputDevice.deviceId == inputDeviceToSearch.deviceId)
                        {
                            return player;
                        }
                    }
                }
            }

            IDrasarioLogger.LogError<CoreTags.Inputs>($"Couldn't find a PlayerInput for device {inputDeviceToSearch}");
            return null;
        }

        public PlayerInput GetPlayerInputFromPlayerIndex(int playerIndex)
        {
            foreach (PlayerInput playerInput in PlayerInput.all)
            {
                if (playerInput.playerIndex == playerIndex)
                {
                    return playerInput;
                }
            }

            return null;
        }

        /// <summary>
        /// Adding a player here stops OnActionChange from moving that player's main device until
        /// RemoveMainDeviceChangeOnActionPreventer is called.
        /// </summary>
        public void AddMainDeviceChangeOnActionPreventer(PlayerInput preventer)
        {
            if (_changePlayerMainDeviceOnActionChangedPreventer == null)
            {
                _changePlayerMainDeviceOnActionChangedPreventer = new Preventer<PlayerInput>();
            }
            _changePlayerMainDeviceOnActionChangedPreventer.Add(preventer);
        }

        public void RemoveMainDeviceChangeOnActionPreventer(PlayerInput preventer)
        {
            if (_changePlayerMainDeviceOnActionChangedPreventer == null)
            {
                return;
            }
            _changePlayerMainDeviceOnActionChangedPreventer.Remove(preventer);
        }

        public void ChangeMainDevice(InputDevice device, PlayerInput player) => ChangeMainDeviceForPlayer(device, player);

        private void OnPlayerJoined(PlayerInput playerInput)
        {
            playerInput.transform.SetParent(InputManager.Instance.transform);
            EventSystem eventSystem = playerInput.GetComponent<EventSystem>();
            if (eventSystem != null)
            {
                // Dictionary.Add throws if the same PlayerInput joins again without leaving first.
                _playerEventSystemMap.Add(playerInput, eventSystem);
            }
            else
            {
                IDrasarioLogger.LogError<CoreTags.Inputs>("The playerInput created doesn't have its EventSystem in his GameObject");
            }
            // The indexer overwrites any earlier entry; null is stored when the player joined
            // without devices.
            _playerMainDeviceMap[playerInput] = playerInput.devices.Count > 0 ? playerInput.devices[0] : null;
        }

        private void OnPlayerLeft(PlayerInput playerInput)
        {
            _playerEventSystemMap.Remove(playerInput);
            _playerMainDeviceMap.Remove(playerInput);
        }

        /// <summary>
        /// The guards run in order: null player, then device usability when an InputManager exists,
        /// then an unchanged device. As a result, the event fires only on a first assignment or a
        /// real change.
        /// </summary>
        private void ChangeMainDeviceForPlayer(InputDevice device, PlayerInput player)
        {
            if (player == null)
            {
                return;
            }

            // With no InputManager instance, the usability check is skipped and any device is
            // accepted.
            if (IInputManager.HasInstance && !InputManager.Instance.IsDeviceUsable(device))
            {
                return;
            }

            if (_playerMainDeviceMap.TryGetValue(player, out InputDevice oldDevice))
            {
                if (oldDevice == device)
                {
                    return;
                }

                _playerMainDeviceMap[player] = device;
                _mainDeviceChangedForPlayerEvent?.Invoke(device, player);
            }
            else
            {
                _playerMainDeviceMap.Add(player, device);
                _mainDeviceChangedForPlayerEvent?.Invoke(device, player);
            }
        }

        private void RemoveMainDeviceForPlayer(InputDevice device, PlayerInput player)
        {
            if (player == null)
            {
                return;
            }

            // Clears only when the lost device is the current main device; losing a secondary
            // paired device changes nothing and raises no event.
            if (_playerMainDeviceMap.TryGetValue(player, out InputDevice oldDevice) && oldDevice == device)
            {
                _playerMainDeviceMap.Remove(player);
                _mainDeviceChangedForPlayerEvent?.Invoke(null, player);
            }
        }

        private void OnActionChange(object obj, InputActionChange change)
        {
            if (change == InputActionChange.ActionPerformed)
            {
                var action = obj as InputAction;
                var usedControl = action.activeControl;

                // Performed actions on axis controls never change the main device; only the other
                // controls do.
                if (IInputManager.IsAxisInput(usedControl))
                {
                    return;
                }

                InputDevice device = usedControl.device;

                // This is null when no PlayerInput is paired to the device, and
                // ChangeMainDeviceForPlayer then returns without changes.
                PlayerInput player = PlayerInput.FindFirstPairedToDevice(device);

                if (_changePlayerMainDeviceOnActionChangedPreventer != null && _changePlayerMainDeviceOnActionChangedPreventer.Contains(player))
                {
                    return;
                }

                if (IInputManager.HasInstance)
                {
                    // Lets InputManager swap in another device before it is stored as the main
                    // device.
                    device = InputManager.Instance.FallbackMouseToKeyboard(device, player);
                }
                else
                {
                    IDrasarioLogger.LogError<CoreTags.Inputs>(GetType().Name, "No instance of InputManager");
                }

                ChangeMainDeviceForPlayer(device, player);
            }
        }

        private void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // Looked up for every device change, though only Disconnected and Removed use the
            // result.
            PlayerInput player = PlayerInput.FindFirstPairedToDevice(device);
            if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed)
            {
                RemoveMainDeviceForPlayer(device, player);
            }
        }
    }
}
