/*
 * Keeps an input action sprite in step with one device. In LastActivePlayer mode that is the
 * InputManager main device; in ExclusivePlayer mode it is the active device of the player at
 * _playerIndex. OnEnable subscribes to events from both managers and OnDisable removes those
 * subscriptions, and each handler ignores events that do not belong to the current mode. Every
 * path ends in UpdateSprite, which hides the image for a null device or finds the device's layout
 * and passes it, with the device, to the base UpdateDisplay.
 */
using System.Collections.Generic;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.CoreUI.Input
{
	public sealed class MainDeviceInputActionSprite : InputActionSprite
	{
		[SerializeField]
		private int _playerIndex;
		[SerializeField]
		private PlayerMode _playerMode;
        protected override void OnEnable()
        {
            base.OnEnable();
            // A manager that is absent at enable time gets no subscription. One created later is
            // only picked up on the next enable.
            if (DrasarioPlayerInputManager.HasInstance)
            {
                DrasarioPlayerInputManager.Instance.MainDeviceChangedForPlayer += OnMainDeviceChangedForPlayer;
            }
            if (InputManager.HasInstance)
            {
                InputManager.Instance.MainDeviceChangedEvent += OnMainDeviceChanged;
                InputManager.Instance.ActiveDeviceAttachedEvent += OnDeviceAttached;
                InputManager.Instance.ActiveDeviceDetachedEvent += OnDeviceDetached;
            }
        }
        protected override void OnDisable()
        {
            if (DrasarioPlayerInputManager.HasInstance)
            {
                DrasarioPlayerInputManager.Instance.MainDeviceChangedForPlayer -= OnMainDeviceChangedForPlayer;
            }
            if (InputManager.HasInstance)
            {
                InputManager.Instance.MainDeviceChangedEvent -= OnMainDeviceChanged;
                InputManager.Instance.ActiveDeviceAttachedEvent -= OnDeviceAttached;
                InputManager.Instance.ActiveDeviceDetachedEvent -= OnDeviceDetached;
            }
            // The base runs last here, mirroring OnEnable where it runs first.
            base.OnDisable();
        }
		public void SetExclusivePlayerMode(in int playerIndex)
		{
			_playerMode = PlayerMode.ExclusivePlayer;
			_playerIndex = playerIndex;
			// Switching mode refreshes at once rather than waiting for the next device event.
			UpdateSpriteUsingCurrentInputDevice();
		}
		public void SetLastActivePlayerMode()
		{
			_playerMode = PlayerMode.LastActivePlayer;
			UpdateSpriteUsingCurrentInputDevice();
		}
		public override void UpdateDisplay()
		{
			UpdateSpriteUsingCurrentInputDevice();
		}
		private void UpdateSpriteUsingCurrentInputDevice()
		{
			InputDevice currentInputDevice;
			// Unlike OnEnable, the managers are read here without a HasInstance check.
			if (_playerMode == PlayerMode.LastActivePlayer)
			{
				currentInputDevice = InputManager.Instance.MainDevice;
			}
			else
			{
				currentInputDevice = DrasarioPlayerInputManager.Instance.GetActiveDeviceForPlayer(_playerIndex);
			}
			UpdateSprite(in currentInputDevice);
		}
		private void UpdateSprite(in InputDevice newInputDevice)
		{
			if (newInputDevice == null)
			{
				EnableImage(false);
				return;
			}
			// Get the layout from the device because the main device couldn't be the one that triggered the event
			if (InputActionSpriteManager.Instance.TryGetLayoutFromDevice(newInputDevice, out var layout))
			{
				// The list holds only this device's layout. If no layout is found, nothing changes
				// and the image keeps its previous state.
				UpdateDisplay(new List<InputDeviceLayout>() { layout }, newInputDevice);
			}
		}
		private void OnMainDeviceChangedForPlayer(InputDevice device, PlayerInput player)
		{
			if (_playerMode != PlayerMode.ExclusivePlayer)
			{
				return;
			}
			int index = _playerIndex;
			// Events for other players, or with no player, are ignored.
			if (player == null || player != PlayerInput.GetPlayerByIndex(index))
			{
				return;
			}
			InputDevice currentInputDevice = DrasarioPlayerInputManager.Instance.GetActiveDeviceForPlayer(index);
			// Updates only if the reported device is still the player's active device, so an
			// out-of-date event leaves the sprite as it is.
			if (currentInputDevice == device)
			{
				UpdateSprite(in device);
			}
		}
		private void OnMainDeviceChanged(InputDevice oldInputDevice, InputDevice newInputDevice)
		{
			// In ExclusivePlayer mode the global main device is not followed.
			if (_playerMode != PlayerMode.LastActivePlayer)
			{
				return;
			}
			UpdateSprite(in newInputDevice);
		}
		public void OnDeviceAttached(InputDevice device)
		{
			if (_playerMode != PlayerMode.LastActivePlayer)
			{
				return;
			}
			// Shows the attached device itself, not whatever MainDevice currently is.
			UpdateSprite(in device);
		}
		public void OnDeviceDetached(InputDevice device)
		{
			if (_playerMode != PlayerMode.LastActivePlayer)
			{
				return;
			}
			// A device that is null or no longer added cannot be displayed, so the current main
			// device is shown instead, or the image is hidden if there is none.
			if (device == null || !device.added)
			{
				InputDevice currentInputDevice = InputManager.Instance.MainDevice;
				// Hides the image when the main device is the removed device itself or is no
				// longer added. For example, unplugging the only gamepad leaves no device to show.
				if (currentInputDevice == device || (currentInputDevice != null && !currentInputDevice.added))
				{
					currentInputDevice = null;
				}
				UpdateSprite(in currentInputDevice);
				return;
			}
			// The device is still added, so the sprite is refreshed from the current main device.
			UpdateSpriteUsingCurrentInputDevice();
		}

		/// <summary>
		/// ExclusivePlayer follows one player's active device; LastActivePlayer follows the global
		/// main device.
		/// </summary>
		public enum PlayerMode 
        { 
            ExclusivePlayer,
			LastActivePlayer,
        }
    }
}
