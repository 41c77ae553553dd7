/*
 * Tracks which input device is the "main" device and relays Unity Input System device and action
 * activity to subscribers. SetupInternal attaches the devices already present and makes the first
 * one main. It then subscribes to action changes, device changes and any-button presses. Those
 * callbacks route through TryChangeMainDevice, which filters the device, maps a mouse to a
 * keyboard, fires MainDeviceChanged and may switch the player's control scheme. UpdateInternal
 * polls touch capability and main-device availability and fires events only on transitions. While
 * any preventer is registered, button presses and actions cannot move the main device.
 */
using System;
using System.Collections.Generic;


using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

using Drasario.Common;
using Drasario.Core.Platforms;

namespace Drasario.Core.Inputs
{
    public class InputManager : IInputManager
    {
        /// <summary>
        /// The `as` cast yields null when the registered IInputManager singleton is not an
        /// InputManager.
        /// </summary>
        public static InputManager Instance => BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance as InputManager;

        private InputDevice _mainDevice;
        public override InputDevice MainDevice { get => _mainDevice; protected set => _mainDevice = value; }

        /// <summary>
        /// When true, FallbackMouseToKeyboard replaces a mouse with a keyboard device from the same
        /// device list.
        /// </summary>
        [SerializeField] private bool _fallbackMouseToKeyboard = true;

        /// <summary>
        /// Handle returned by onAnyButtonPress.Call; it is disposed on a repeated setup and in
        /// OnDestroy so presses stop reaching OnButtonPressed.
        /// </summary>
        private IDisposable _anyButtonPressSubscription;

        /// <summary>
        /// False before setup completes, even if a device has already been stored.
        /// </summary>
        public override bool HasMainDevice => IsSetup && _mainDevice != null;

        /// <summary>
        /// Depends only on DeviceHelper.HasTouchOrClickCapability; UpdateInternal polls it every
        /// tick and compares it with _touchActive.
        /// </summary>
        public override bool IsTouchActive
        {
            get
            {
                if (!DeviceHelper.HasTouchOrClickCapability())
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Last touch state seen by UpdateInternal. It starts true, so a platform without touch or
        /// click fires FireTouchActiveChanged(false) on the first update.
        /// </summary>
        private bool _touchActive = true;

        /// <summary>
        /// Each accessor removes the handler before adding it, so subscribing the same delegate
        /// twice still leaves it invoked once per event. The same pattern is used for the four
        /// events below.
        /// </summary>
        public event Action<InputDevice> ActiveDeviceAttachedEvent
        {
            add
            {
                _activeDeviceAttachedEvent -= value;
                _activeDeviceAttachedEvent += value;
            }
            remove => _activeDeviceAttachedEvent -= value;
        }

        public event Action<InputDevice> ActiveDeviceDetachedEvent
        {
            add
            {
                _activeDeviceDetachedEvent -= value;
                _activeDeviceDetachedEvent += value;
            }
            remove => _activeDeviceDetachedEvent -= value;
        }

        public event Action<InputDevice> DeviceButtonPressed
        {
            add
            {
                _deviceButtonPressedEvent -= value;
                _deviceButtonPressedEvent += value;
            }
            remove => _deviceButtonPressedEvent -= value;
        }

        public event Action<InputDevice> ActiveDeviceDisconnectedEvent
        {
            add
            {
                _activeDeviceDisconnectedEvent -= value;
                _activeDeviceDisconnectedEvent += value;
            }
            remove => _activeDeviceDisconnectedEvent -= value;
        }

        public event Action<InputDevice> ActiveDeviceReconnectedEvent
        {
            add
            {
                _activeDeviceReconnectedEvent -= value;
                _activeDeviceReconnectedEvent += value;
            }
            remove => _activeDeviceReconnectedEvent -= value;
        }

        /// <summary>
        /// Backing delegates for the events above. OnDestroy clears all five, while ResetInternal
        /// clears only the attached and detached ones.
        /// </summary>
        private Action<InputDevice> _activeDeviceAttachedEvent;
        private Action<InputDevice> _activeDeviceDetachedEvent;
        private Action<InputDevice> _deviceButtonPressedEvent;
        private Action<InputDevice> _activeDeviceDisconnectedEvent;
        private Action<InputDevice> _activeDeviceReconnectedEvent;

        /// <summary>
        /// When new device be added.
        /// </summary>
        /// <param name="inputDevice"></param>
        /// <returns></returns>
        public override void AttachDevice(InputDevice inputDevice)
        {
            // Only attaching requires setup; DetachDevice raises its event without this check.
            AssertIsSetup();
            _activeDeviceAttachedEvent?.Invoke(inputDevice);
        }

        /// <summary>
        /// When device be Removed
        /// </summary>
        /// <param name="inputDevice"></param>
        /// <returns></returns>
        public override void DetachDevice(InputDevice inputDevice)
        {

            _activeDeviceDetachedEvent?.Invoke(inputDevice);
        }

        protected override void OnDestroy()
        {
            // Input System callbacks are unhooked first so no callback runs against the delegates
            // and main device cleared below.
            InputSystem.onActionChange -= OnActionChange;
            InputSystem.onDeviceChange -= OnDeviceChange;
            _anyButtonPressSubscription?.Dispose();
            _anyButtonPressSubscription = null;

            _activeDeviceAttachedEvent = null;
            _activeDeviceDetachedEvent = null;

            _deviceButtonPressedEvent = null;

            _activeDeviceDisconnectedEvent = null;
            _activeDeviceReconnectedEvent = null;

            _mainDevice = null;

            // Deleting the preventer drops every registered owner, so a new instance starts with
            // no blocking.
            if (_changeMainDeviceOnActionChangedPreventer is not null)
            {
                _changeMainDeviceOnActionChangedPreventer.Delete();
                _changeMainDeviceOnActionChangedPreventer = null;
            }

            base.OnDestroy();
        }

        protected override bool SetupInternal()
        {
            if (!base.SetupInternal())
                return false;
            
            IDrasarioLogger.Log<CoreTags.Inputs>("Platform : " + IInputManager.Platform);

            // Every existing device raises the attached event, and only then does the first device
            // in the list become main. That choice is still subject to IsDeviceUsable and the
            // mouse-to-keyboard fallback.
            if (InputSystem.devices.Count > 0)
            {
                foreach (var d in InputSystem.devices)
                    AttachDevice(d);

                TryChangeMainDevice(InputSystem.devices[0]);
            }

            // Watch for any changes
            InputSystem.onActionChange += OnActionChange;

            // Bind device change event
            InputSystem.onDeviceChange += OnDeviceChange;

            // The onAnyButtonPress subscription is kept so it can be disposed on a later setup
            // and in OnDestroy.
            _anyButtonPressSubscription?.Dispose();
            // OnButtonPressed now receives a press from any device.
            _anyButtonPressSubscription = InputSystem.onAnyButtonPress.Call(OnButtonPressed);

            // Seeds the cached availability, so the first UpdateInternal fires only if it actually
            // changes afterwards.
            _hadDevice = Instance.HasMainDevice;

            return true;
        }

        /// <summary>
        /// Clears the attach and detach listeners and the main device. The other event delegates
        /// and the Input System subscriptions stay in place.
        /// </summary>
        protected override void ResetInternal()
        {
            base.ResetInternal();

            _activeDeviceAttachedEvent = null;
            _activeDeviceDetachedEvent = null;
            _mainDevice = null;
        }

        /// <summary>
        /// Both checks compare against cached values, so each event fires once per transition. For
        /// example, removing the main device sets MainDevice to null, HasMainDevice turns false,
        /// and FireDeviceAvailabilityChanged(false) fires on the next tick.
        /// </summary>
        protected override void UpdateInternal()
        {
            if (_touchActive != IsTouchActive)
            {
                _touchActive = IsTouchActive;
                FireTouchActiveChanged(_touchActive);
            }

            if (_hadDevice != Instance.HasMainDevice)
            {
                _hadDevice = Instance.HasMainDevice;
                FireDeviceAvailabilityChanged(_hadDevice);
            }
        }

        /// <summary>
        /// Virtual filter used by TryChangeMainDevice; this base version accepts every device,
        /// including null.
        /// </summary>
        public virtual bool IsDeviceUsable(InputDevice device)
        {
            return true;
        }

        /// <summary>
        /// Set of owner objects. While it is non-empty, OnButtonPressed and OnActionChange leave
        /// the main device alone; ChangeMainDevice and device addition are not blocked.
        /// </summary>
        private Preventer<object> _changeMainDeviceOnActionChangedPreventer;
        public void AddMainDeviceChangeOnActionPreventer(object preventer)
        {
            // Created lazily on the first registration.
            _changeMainDeviceOnActionChangedPreventer = _changeMainDeviceOnActionChangedPreventer is not null ? _changeMainDeviceOnActionChangedPreventer : new();
            _changeMainDeviceOnActionChangedPreventer.Add(preventer);
        }

        /// <summary>
        /// Removing an owner when no set exists yet does nothing.
        /// </summary>
        public void RemoveMainDeviceChangeOnActionPreventer(object preventer)
        {
            if (_changeMainDeviceOnActionChangedPreventer is null)
                return;

            _changeMainDeviceOnActionChangedPreventer.Remove(preventer);
        }

        /// <summary>
        /// Public entry that ignores the result and bypasses the preventers.
        /// </summary>
        public void ChangeMainDevice(InputDevice newMainDevice)
        {
            TryChangeMainDevice(newMainDevice);
        }

        /// <summary>
        /// The steps run in a fixed order: the usability filter, then the mouse fallback, then an
        /// identity check by deviceId. Only after that is the device assigned, the control scheme
        /// switched and the change event fired. For example, with a keyboard (id 3) as main, a
        /// mouse press maps to that keyboard, the ids match, and it returns false with no event. A
        /// null candidate while a device is main gives differing ids, so the main device is
        /// cleared.
        /// </summary>
        private bool TryChangeMainDevice(InputDevice newMainDevice)
        {
            if (!IsDeviceUsable(newMainDevice))
                return false;

            newMainDevice = FallbackMouseToKeyboard(newMainDevice);
            
            if (MainDevice?.deviceId == newMainDevice?.deviceId)
                return false;

            var oldMainDevice = MainDevice;

            MainDevice = newMainDevice;

            SetDeviceControllerMode(MainDevice);

            FireMainDeviceChanged(oldMainDevice, MainDevice);

            // The change is logged only when both the old and new devices exist.
            if (oldMainDevice is not null && newMainDevice is not null)
                IDrasarioLogger.Log<CoreTags.Inputs>($"MainDevice Changed OldId : {oldMainDevice.deviceId} OldName : {oldMainDevice.displayName}, NewId : {newMainDevice.deviceId} NewName : {newMainDevice.displayName}\n");

            return true;
        }

        /// <summary>
        /// When Mouse and keyboard connected to the Editor Device as Keyboard and mouse, it Prevent us to use right player findings.
        /// </summary>
        public virtual InputDevice FallbackMouseToKeyboard(InputDevice inputDevice, PlayerInput player = null)
        {
            // With the fallback off, the input is returned unchanged, even when it is null.
            if (!_fallbackMouseToKeyboard)
                return inputDevice;

            // When a player is given, the keyboard search covers only that player's paired
            // devices.
            var devices = player == null ? InputSystem.devices : player.devices;

            // A null device or a device without a display name yields null.
            if (inputDevice?.displayName is null)
                return null;

            // Display names are matched by case-insensitive substring, and more than one device
            // must exist. The first keyboard-named device in list order wins; if there is none,
            // the mouse itself is returned.
            if (inputDevice.displayName.Contains("mouse", StringComparison.OrdinalIgnoreCase) && devices.Count > 1)
            {
                foreach (var d in devices)
                {
                    if (d.displayName.Contains("keyboard", StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }

            return inputDevice;
        }

        /// <summary>
        /// Schemes are switched only when a PlayerInputManager exists and joining is enabled. The
        /// player used is the first PlayerInput paired to the device.
        /// </summary>
        private void SetDeviceControllerMode(InputDevice device)
        {
            if (PlayerInputManager.instance == null)
                return;

            if (PlayerInputManager.instance.joiningEnabled == true)
            {
                var pair = PlayerInput.FindFirstPairedToDevice(device);
                TrySwitchControlScheme(pair, device);
            }
        }

        private void TrySwitchControlScheme(PlayerInput playerInput, InputDevice device)
        {
            if (playerInput == null)
                return;

            // Looks for a scheme in the player's action asset that fits the device. The method
            // stops when there is none or when it equals the current scheme; otherwise it
            // activates the scheme on the player's user.
            var matchingControlScheme = InputControlScheme.FindControlSchemeForDevice(device, playerInput.actions.controlSchemes);
            if (matchingControlScheme == null)
            {
                IDrasarioLogger.Log<CoreTags.Inputs>(this.GetType().Name, "No suitable Control scheme found for device " + device.name);
                return;
            }

            if (matchingControlScheme?.name == playerInput.currentControlScheme)
            {
                IDrasarioLogger.Log<CoreTags.Inputs>(this.GetType().Name, "Found control scheme is same as current control scheme");
                return;
            }

            IDrasarioLogger.Log<CoreTags>(nameof(TrySwitchControlScheme), $"Acitvate control scheme {matchingControlScheme?.name} for player {playerInput.playerIndex} with device {device.name}");            
            playerInput.user.ActivateControlScheme(matchingControlScheme.Value);
        }

        /// <summary>
        /// DeviceButtonPressed fires for every press, whatever the preventers. The main device
        /// moves only when no preventer is registered and the control is not an axis.
        /// </summary>
        protected void OnButtonPressed(InputControl inputControl)
        {
            _deviceButtonPressedEvent?.Invoke(inputControl.device);

            if (_changeMainDeviceOnActionChangedPreventer is null || _changeMainDeviceOnActionChangedPreventer.IsEmpty())
                if (!IInputManager.IsAxisInput(inputControl))
                    TryChangeMainDevice(inputControl.device);
        }

        /// <summary>
        /// Performed actions switch to any non-axis device. Started actions switch only for devices
        /// that are not a keyboard or mouse, so touch stays main while keyboard or mouse actions
        /// are merely starting. Any exception from the started branch is swallowed.
        /// </summary>
        protected void OnActionChange(object obj, InputActionChange change)
        {
            if (_changeMainDeviceOnActionChangedPreventer is not null && !_changeMainDeviceOnActionChangedPreventer.IsEmpty())
                return;

            if (change == InputActionChange.ActionPerformed)
            {
                var control = ((InputAction)obj).activeControl;

                if (!IInputManager.IsAxisInput(control))
                    TryChangeMainDevice(control.device);
            }

            // Ignore keyboard and mouse events to make touch actions persist.
            try
            {
                if (change == InputActionChange.ActionStarted)
                {
                    var control = ((InputAction)obj).activeControl;
                    var device = control.device;

                    if (device is not Keyboard && device is not Mouse && !IInputManager.IsAxisInput(control))
                        TryChangeMainDevice(control.device);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// HasMainDevice as last observed by UpdateInternal.
        /// </summary>
        private bool _hadDevice;

        /// <summary>
        /// An added device becomes main only when none is set, and it is then attached. Removing
        /// the main device nulls it directly without MainDeviceChanged, and UpdateInternal later
        /// reports the loss. Reconnection and configuration changes both raise the reconnected
        /// event, and other change kinds are ignored.
        /// </summary>
        protected void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            switch (change)
            {
                case InputDeviceChange.Added:
                {
                    if (MainDevice == null)
                        TryChangeMainDevice(device);
                    AttachDevice(device);
                    IDrasarioLogger.Log<CoreTags.Inputs>($"Device added: {device}");
                    break;
                }
                case InputDeviceChange.Removed:
                {
                    if (MainDevice is not null && MainDevice.deviceId == device.deviceId)
                        MainDevice = null;
                    DetachDevice(device);
                    IDrasarioLogger.Log<CoreTags.Inputs>($"Device removed: {device}");
                    break;
                }
                case InputDeviceChange.Disconnected:
                {
                    _activeDeviceDisconnectedEvent?.Invoke(device);
                    break;
                }
                case InputDeviceChange.Reconnected:
                case InputDeviceChange.ConfigurationChanged:
                {
                    _activeDeviceReconnectedEvent?.Invoke(device);
                    break;
                }

                default:
                    break;
            }
        }

        public InputManager() : base() { }
    }
}
