/*
 * Shows an input action's control as a sprite in an Image. For each layout that applies to the
 * device, it takes the sprite sheet from InputActionSpriteManager, loading it through an
 * addressable loader when the sheet is not yet available. It then asks TryGetMatchingControl for
 * the control path and shows the sheet's sprite for that path, hiding the image when none is
 * found.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Inputs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;


namespace Drasario.CoreUI.Input
{
	public class InputActionSprite : InputActionDisplayer
	{
		[SerializeField]
		private Image _image;

		/// <summary>
		/// Only the most recent sheet request is tracked, so each new load replaces the pending
		/// callback of the previous one.
		/// </summary>
		private AddressableLoader<InputSpriteSheet> _addressableLoader;
		private Action<InputSpriteSheet> _onSpriteSheetLoadedEvent;

		protected override void OnEnable()
		{
			// Hidden before the base OnEnable refreshes, so no old sprite shows until a sheet
			// resolves.
			EnableImage(false);
			base.OnEnable();
		}

		public override void UpdateDisplay()
		{
			// Requires an InputManager instance, since Instance is read here without a check.
			UpdateDisplay(InputDeviceLayouts, InputManager.Instance.MainDevice);
		}

		public override void UpdateDisplay(List<InputDeviceLayout> inputDeviceLayouts, InputDevice inputDevice = null)
		{
			// With no bindings, the image is hidden and the layouts passed in are not stored.
			if (BindingIds.Count == 0)
			{
				_image.enabled = false;
				return;
			}

			InputDeviceLayouts = inputDeviceLayouts;

			if (!InputActionSpriteManager.HasInstance)
			{
				return;
			}

			// Each applicable layout is handled in turn, so when several sheets are cached, the
			// last match sets the sprite.
			foreach (InputDeviceLayout inputDeviceLayout in InputDeviceLayouts)
			{
				if (inputDevice != null && !LayoutAppliesToDevice(inputDeviceLayout, inputDevice))
				{
					continue;
				}

				if (InputActionSpriteManager.Instance.TryGetSpriteSheet(inputDeviceLayout.Name, out InputSpriteSheet inputDeviceLayoutSprite))
				{
					ChangeSprite(inputDeviceLayoutSprite, inputDevice);
				}
				else
				{
					// Detaches the previous loader's pending handler so that only the latest
					// request can change the sprite.
					if (_addressableLoader != null && _onSpriteSheetLoadedEvent != null)
					{
						_addressableLoader.AssetLoaded -= _onSpriteSheetLoadedEvent;
						_onSpriteSheetLoadedEvent = null;
					}
					_addressableLoader = InputActionSpriteManager.Instance.LoadSpriteSheet(inputDeviceLayout.Name);

					// The loader has already finished, so the sprite is applied now rather than
					// through AssetLoaded.
					if (_addressableLoader.LoadingHandle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
					{
						IDrasarioLogger.Log<CoreUITags>($"LoadSpriteSheet({inputDeviceLayout.Name}) already loaded, change sprite now. InputDevice = {inputDevice}.");
						OnSpriteSheetLoaded(_addressableLoader.GetLoadedAsset(), inputDevice);
					}
					else
					{
						// Captures this call's device so the delayed change uses the device of
						// this request.
						_onSpriteSheetLoadedEvent = (spriteSheet) =>
						{
							OnSpriteSheetLoaded(spriteSheet, inputDevice);
						};
						_addressableLoader.AssetLoaded += _onSpriteSheetLoadedEvent;
					}
				}
			}
		}

		protected virtual void OnDestroy()
		{
			if (_addressableLoader != null)
			{
				if (_onSpriteSheetLoadedEvent != null)
				{
					_addressableLoader.AssetLoaded -= _onSpriteSheetLoadedEvent;
				}
				_addressableLoader = null;
			}
			_onSpriteSheetLoadedEvent = null;
		}

		private void OnSpriteSheetLoaded(InputSpriteSheet spriteSheet, InputDevice inputDevice = null)
		{
			// The handler removes itself first, so each subscription applies at most one sheet.
			if (_onSpriteSheetLoadedEvent != null)
			{
				if (_addressableLoader != null)
				{
					_addressableLoader.AssetLoaded -= _onSpriteSheetLoadedEvent;
				}
				_onSpriteSheetLoadedEvent = null;
			}
			ChangeSprite(spriteSheet, inputDevice);
		}

		private void ChangeSprite(InputSpriteSheet spriteSheet, InputDevice inputDevice = null)
		{
			Sprite newSprite = null;
			// With no matching control, the sprite stays null, which hides the image.
			if (!TryGetMatchingControl(out int bindingIndex, out string controlPath, inputDevice))
			{
				IDrasarioLogger.LogWarning<CoreUITags>("Binding Index not found for action " + Action.name + " and layouts " + string.Join(",", InputDeviceLayouts));
			}
			else
			{
				newSprite = spriteSheet.GetSprite(controlPath);

				if (newSprite == null)
				{
					IDrasarioLogger.LogWarning<CoreUITags>("Sprite not found for action " + Action.name + " and layouts " + string.Join(",", InputDeviceLayouts) + ". Selected controlPath was " + controlPath + ".");
				}
			}

			_image.sprite = newSprite;
			EnableImage(_image.sprite != null);
		}

		private static bool LayoutAppliesToDevice(InputDeviceLayout inputDeviceLayout, InputDevice inputDevice)
		{
			string layout = inputDeviceLayout.Name;

			// Accepts when the device name contains the layout name (case-sensitive), the device
			// layout equals it, the device's input style text equals it, or the device layout
			// derives from it.
			if (inputDevice.name.Contains(layout) || inputDevice.layout == layout)
				return true;

			if (InputStyleParser.GetInputStyleFromDevice(inputDevice).ToString() == layout)
				return true;

			return InputSystem.IsFirstLayoutBasedOnSecond(inputDevice.layout, layout);
		}

		protected void EnableImage(bool enable)
		{
			_image.enabled = enable;
		}
	}
}
