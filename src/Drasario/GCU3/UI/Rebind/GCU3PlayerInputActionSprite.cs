/*
 * Shows the sprite for one player's input action matching the device that player is using. In a
 * game with at most one player it follows the input manager's main device, and with more players
 * it follows the device paired to the PlayerInput at the configured index. Start sets the first
 * sprite and subscribes to the main-device and per-player device events, OnEnable refreshes the
 * sprite, and OnDestroy unsubscribes. Each device change ends in UpdateSprite, which redraws only
 * when a layout is found for the device.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.GCU3.Inputs;
using Drasario.CoreUI.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI.Rebind
{
    public sealed class GCU3PlayerInputActionSprite : InputActionSprite
    {
        [SerializeField, Tooltip("Index of the player that should own this inputSprite (default to 0 in solo).")]
        int _owningPlayerIndex;

        PlayerInput _playerInput = null;

        /// <summary>
        /// Resolves the referenced action by id inside the owning player's action set, giving that
        /// player's copy of the action instead of the referenced asset's.
        /// </summary>
        protected override InputAction Action => PlayerInput.all[_owningPlayerIndex].actions[ActionReference.action.id.ToString()];

        void Start()
        {
            _playerInput = PlayerInput.GetPlayerByIndex(_owningPlayerIndex);

            // When no player exists at the index yet, the sprite is left as is and the error is
            // logged, but events are still subscribed so OnPlayerDeviceChanged can pick the player
            // up later.
            if (_playerInput != null)
            {
                if (GCU3InputManager.Instance.MaxPlayerCount <= 1)
                {
                    UpdateSprite(InputManager.Instance.MainDevice);
                }
                else
                {
                    UpdateSprite(_playerInput.GetDevice<InputDevice>());
                }
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags>($"PlayerInput not found for index {_owningPlayerIndex}");
            }

            GCU3InputManager.Instance.MainDeviceChangedEvent += OnMainDeviceChanged;
            GCU3InputManager.Instance.PlayerInputDeviceUpdated += OnPlayerDeviceChanged;
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // In multiplayer, the refresh waits until Start has found the player, since
            // _playerInput is still null when OnEnable runs first.
            if (GCU3InputManager.Instance.MaxPlayerCount <= 1)
            {
                UpdateSprite(InputManager.Instance.MainDevice);
            }
            else if (_playerInput != null)
            {
                UpdateSprite(_playerInput.GetDevice<InputDevice>());
            }
        }


        protected override void OnDestroy()
        {
            if (InputManager.HasInstance)
            {
                GCU3InputManager.Instance.MainDeviceChangedEvent -= OnMainDeviceChanged;
                GCU3InputManager.Instance.PlayerInputDeviceUpdated -= OnPlayerDeviceChanged;
            }
            _playerInput = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Only used in solo play, where the main device change is passed on as a device change of
        /// player 0.
        /// </summary>
        void OnMainDeviceChanged(InputDevice oldInputDevice, InputDevice newInputDevice)
        {
            if (GCU3InputManager.Instance.MaxPlayerCount <= 1)
            {
                OnPlayerDeviceChanged(PlayerInput.GetPlayerByIndex(0), newInputDevice);
            }
        }

        void OnPlayerDeviceChanged(PlayerInput playerInput, InputDevice inputDevice)
        {
            if (_playerInput == null)
            {
                // Stays null if no PlayerInput exists at this index; events can arrive before any
                // player joins.
                _playerInput = _owningPlayerIndex < PlayerInput.all.Count ? PlayerInput.all[_owningPlayerIndex] : null; // default to 0 for solo fake mouse and keyboard
            }

            if(playerInput == null || _playerInput == null)
            {
                return;
            }

            // Events for other players are ignored; for example, with _owningPlayerIndex 1, a
            // device change on player 0 leaves this sprite unchanged.
            if (playerInput.playerIndex == _playerInput.playerIndex)
            {
                UpdateSprite(inputDevice);
            }
        }

        void UpdateSprite(InputDevice newInputDevice)
        {
            if (newInputDevice == null)
            {
                return;
            }

            // Devices with no known layout leave the current sprite displayed.
            if (InputActionSpriteManager.Instance.TryGetLayoutFromDevice(newInputDevice, out var layout))
            {
                UpdateDisplay(new List<InputDeviceLayout>() { layout }, newInputDevice);
            }
        }
    }
}
