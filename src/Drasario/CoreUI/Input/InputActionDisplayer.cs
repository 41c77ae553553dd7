/*
 * Base for UI elements that show which control triggers an input action. It keeps the action, the
 * device layouts to consider and the binding ids to show. It refreshes through the subclass's
 * UpdateDisplay on enable, on binding changes and on per-device refresh requests.
 * TryGetMatchingControl gives subclasses the control path to display for the current layouts and
 * device.
 */
using Drasario.Core.Inputs;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Drasario.CoreUI.Input
{
	public abstract class InputActionDisplayer : MonoBehaviour
	{
		[Tooltip("The valid input device layouts for this actionSprite")]
		[SerializeField]
		private List<InputDeviceLayout> _inputDeviceLayouts;
		[Tooltip("The action this input action sprite represents.")]
		[SerializeField]
		private InputActionReference _actionReference;
		[Tooltip("The binding Id to display. Defaults to null for non-composite bindings.")]
		[SerializeField]
		private List<string> _bindingIds = new List<string>();

		public abstract void UpdateDisplay(List<InputDeviceLayout> inputDeviceLayout, InputDevice inputDevice = null);

		public abstract void UpdateDisplay();

		protected List<InputDeviceLayout> InputDeviceLayouts { get => _inputDeviceLayouts; set => _inputDeviceLayouts = value; }
		protected InputActionReference ActionReference { get => _actionReference; set => _actionReference = value; }
		protected virtual InputAction Action
		{
			get
			{
				// Prefers the action as resolved by InputManager and falls back to the one in the
				// referenced asset.
				if (InputManager.HasInstance && InputManager.Instance.TryGetAction(_actionReference, out InputAction action))
				{
					return action;
				}

				return _actionReference.action;
			}
		}

		protected List<string> BindingIds { get => _bindingIds; set => _bindingIds = value; }

		protected virtual void OnEnable()
		{
			// Subscribes only to managers that exist at enable time; a manager created later is
			// not listened to until the next enable.
			if (InputManager.HasInstance)
				InputManager.Instance.BindingChanged += OnBindingChanged;
			if (InputActionSpriteManager.HasInstance)
				InputActionSpriteManager.Instance.RefreshForDeviceRequested += OnRefreshForDeviceRequested;

			UpdateDisplay();
		}

		protected virtual void OnDisable()
		{
			if (InputManager.HasInstance)
				InputManager.Instance.BindingChanged -= OnBindingChanged;
			if (InputActionSpriteManager.HasInstance)
				InputActionSpriteManager.Instance.RefreshForDeviceRequested -= OnRefreshForDeviceRequested;
		}

		public void UpdateActionReference(InputActionReference actionReference)
		{
			ActionReference = actionReference;
			// Resets the layouts to every known layout. An InputActionSpriteManager instance must
			// exist, since Instance is read here without a HasInstance check.
			InputDeviceLayouts = InputActionSpriteManager.Instance.GetAllInputDeviceLayouts();
			List<string> bindowsId = new List<string>();
			// Action is read after the reference is replaced, so the ids come from the new action,
			// one for each binding.
			foreach (InputBinding binding in Action.bindings)
			{
				bindowsId.Add(binding.id.ToString());
			}
			BindingIds = bindowsId;
			UpdateDisplay();
		}

		private void OnBindingChanged(InputAction action)
		{
			UpdateDisplay(InputDeviceLayouts);
		}

		private void OnRefreshForDeviceRequested(InputDevice device)
		{
			// When the device has no known layout, the previous layout list is kept and only the
			// device is passed on.
			if (InputActionSpriteManager.Instance.TryGetLayoutFromDevice(device, out InputDeviceLayout layout))
			{
				InputDeviceLayouts = new List<InputDeviceLayout>
					{
						layout,
					};
			}
			UpdateDisplay(InputDeviceLayouts, device);
		}

		protected bool TryGetMatchingControl(out int bindingIndex, out string controlPath, InputDevice inputDevice = null)
		{
			// Searches layout by layout and, within each, binding id by binding id. It returns on
			// the first binding whose control resolves, has non-empty display text and path, and
			// matches the layout.
			bindingIndex = 0;
			controlPath = null;
			InputAction action = inputDevice != null ? GetAction(inputDevice) : Action;

			string inputStyle = InputStyleParser.GetInputStyleFromDevice(inputDevice).ToString();
			foreach (InputDeviceLayout inputDeviceLayout in InputDeviceLayouts)
			{
				foreach (string bindingIdString in BindingIds)
				{
					Guid bindingId = new Guid(bindingIdString);
					// IndexOf yields -1 when the action has no binding with this id, so that id is
					// skipped.
					bindingIndex = action.bindings.IndexOf(x => x.id == bindingId);
					if (bindingIndex != -1)
					{
						InputControl inputControl = action.GetControlForBindingIndex(bindingIndex, inputDevice);

						if (inputControl != null)
						{
							InputBinding binding = action.bindings[bindingIndex];
							binding.ToDisplayString(out string displayString, out controlPath, default, inputControl);

							if (!string.IsNullOrEmpty(displayString) && !string.IsNullOrEmpty(controlPath))
							{
								if (inputControl.device is Keyboard)
								{
									controlPath = inputControl.RecomputeKeyboardControlPathFromDisplayName(ref controlPath);
								}

								if (inputDevice != null)
								{
									// With a device, a match needs the layout to derive from the
									// device's input style and the device layout to derive from
									// the display string.
									if (InputSystem.IsFirstLayoutBasedOnSecond(inputDeviceLayout.Name, inputStyle))
									{
										if (InputSystem.IsFirstLayoutBasedOnSecond(inputDevice.layout, displayString))
										{
											return true;
										}
									}
								}

								// Otherwise, or when that test fails, the display string and
								// layout name match if either derives from the other in the Input
								// System's layout hierarchy.
								if (InputSystem.IsFirstLayoutBasedOnSecond(displayString, inputDeviceLayout.Name) || InputSystem.IsFirstLayoutBasedOnSecond(inputDeviceLayout.Name, displayString))
								{
									return true;
								}
							}
						}
					}
				}
			}

			// On failure, bindingIndex holds the last value tried and controlPath may hold the
			// last path computed, so only the return value is meaningful.
			return false;
		}

		private InputAction GetAction(InputDevice device)
		{
			if (InputManager.HasInstance && InputManager.Instance.TryGetAction(_actionReference, device, out InputAction action))
			{
				return action;
			}

			return _actionReference.action;
		}
	}
}
