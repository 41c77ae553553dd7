using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;
using Drasario.Core.Inputs;
using Drasario.GCU3.Input.PlayerDevice;
using Drasario.Core.UI;
using Drasario.Common;

namespace Drasario.GCU3.Inputs
{
    /// <summary>
    /// Input manager that owns the player devices handler and raises per-player device updates and
    /// mouse-usage changes.
    /// </summary>
    public sealed class GCU3InputManager : InputManager
    {
        private IPlayerDevicesHandler _handler = null;
        
        public static GCU3InputManager Instance => BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance as GCU3InputManager;

        /// <summary>
        /// Event called when device a PlayerInput gets updated.
        /// </summary>
        public event Action<PlayerInput, InputDevice> PlayerInputDeviceUpdated
        {
            // Removing before adding makes subscription idempotent: subscribing the same delegate
            // twice still calls it once per event.
            add
            {
                _playerInputDeviceUpdatedEvent -= value;
                _playerInputDeviceUpdatedEvent += value;
            }

            remove => _playerInputDeviceUpdatedEvent -= value;
        }

        private Action<PlayerInput, InputDevice> _playerInputDeviceUpdatedEvent;
        private Action<bool> _onUsingMouseValueChangedEvent;

        #region Players

        private int _minPlayerCount = 1;
        private int _maxPlayerCount = 1;

        public int MinPlayerCount => _minPlayerCount;
        public int MaxPlayerCount => _maxPlayerCount;

        public IPlayerDevicesHandler PlayerDevicesHandler => _handler;

        /// <summary>
        /// Event called when a device a main menu player input has been changed.
        /// Primarily used for the menu input focus system.
        /// </summary>
        public event Action<bool> OnUsingMouseValueChanged
        {
            // Same remove-then-add pattern as PlayerInputDeviceUpdated, so repeated subscription
            // does not fire a handler twice.
            add
            {
                _onUsingMouseValueChangedEvent -= value;
                _onUsingMouseValueChangedEvent += value;
            }

            remove => _onUsingMouseValueChangedEvent -= value;
        }
        
        #endregion

        /// <summary>
        /// In multiplayer context, two mouses are sharing the playerInput focus system.
        /// If they are, fallback the mouse to the main device.
        /// If only one mouse is connected, uses it even for the playing.
        /// Used for cursor reset to center system.
        /// </summary>
        public InputDevice FallbackMouseToMainDevice(InputDevice inputDevice, PlayerInput player = null)
        {
            // Returns the device unchanged unless it is a mouse and more than one mouse is in
            // scope, in which case MainDevice is used instead.
            InputDevice fallbackResult = inputDevice;
            ReadOnlyArray<InputDevice> devices = player == null ? InputSystem.devices : player.devices;

            //Fallbacks if device is mouse in a multiplayer context.
            if (inputDevice == null || inputDevice.displayName == null) return null;
            // Mouse detection goes by display name, so any device whose display name contains
            // "mouse" in any case is treated as a mouse.
            static bool IsMouse(InputDevice device) => device.displayName.Contains("mouse", StringComparison.OrdinalIgnoreCase);
            if (IsMouse(inputDevice))
            {
                if (devices.Count(IsMouse) > 1) fallbackResult = MainDevice;
            }

            return fallbackResult;
        }

        public override InputDevice FallbackMouseToKeyboard(InputDevice inputDevice, PlayerInput player = null)
        {
            return base.FallbackMouseToKeyboard(inputDevice, player);
        }

        protected override void OnDestroy()
        {
            if (_handler != null)
            {
                _handler.MissingDevicesHandlingFinished -= OnMissingDevicesHandlingFinished;
                _handler.Dispose();
                _handler = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Player counts are reset to one on every setup, so callers must call SetMinMaxPlayerCount
        /// again after setup for multiplayer.
        /// </summary>
        protected override bool SetupInternal()
        {
            _minPlayerCount = 1;
            _maxPlayerCount = 1;
            // The handler is created before base setup runs, so IsDeviceUsable can already
            // delegate to it during base setup.
            _handler = InstantiateHandler(this);

            // When base setup fails the handler stays created but is not subscribed or
            // initialised; OnDestroy still disposes it.
            if (!base.SetupInternal()) return false;

            _handler.MissingDevicesHandlingFinished += OnMissingDevicesHandlingFinished;
            
            IDrasarioLogger.Log<GCU3Tags>($"Calling Init on handler {_handler.GetType().Name}.");
            _handler.Init();
            return true;
        }

        public void SetMinMaxPlayerCount(int min, int max)
        {
            // No check is made that min is at most max or that either is positive.
            _minPlayerCount = min;
            _maxPlayerCount = max;
        }

        protected override void UpdateInternal()
        {
            base.UpdateInternal();

            if (_handler != null)
            {
                _handler.Update();
            }
        }

        private void OnMissingDevicesHandlingFinished(bool result)
        {
            FireDeviceSystemSelectionShown(result);
        }
        
        public void FirePlayerInputDeviceUpdate(PlayerInput playerInput, InputDevice newDevice)
        {
            _playerInputDeviceUpdatedEvent?.Invoke(playerInput, newDevice);
        }

        /// <summary>
        /// Only the first player paired to the device is checked, so a device shared by several
        /// players counts for the first one only.
        /// </summary>
        public bool IsDeviceAttachedToPlayer(int playerIndex, InputDevice device)
        {
            var pairedPlayer = PlayerInput.FindFirstPairedToDevice(device);
            return pairedPlayer != null && pairedPlayer.playerIndex == playerIndex;
        }

        public override bool IsDeviceUsable(InputDevice device)
        {
            if (_handler == null)
            {
                return base.IsDeviceUsable(device);
            }

            return _handler.IsDeviceUsable(device);
        }

        /// <summary>
        /// Instantiates an <see cref="IPlayerDevicesHandler"/>.
        /// </summary>
        /// <returns>An instance of IPlayerDevicesHandler.</returns>
        private static IPlayerDevicesHandler InstantiateHandler(GCU3InputManager manager)
        {
            return new DefaultPlayerDevicesHandler();
        }
    }
}
