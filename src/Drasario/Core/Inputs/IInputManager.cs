/*
 * Abstract manager built on the Unity Input System that sorts action assets into four groups.
 * Default assets are enabled at setup. Exclusive assets sit on a stack where only the top one is
 * enabled, additive assets stay enabled while their activation count is above zero, and rebindable
 * assets are looked up by name. Setup must run before UpdateInputs, which throws otherwise; Setup
 * enables the defaults, resets the tick counter and builds one module per settings entry.
 * Subclasses supply device tracking and per-tick work through the abstract members and report
 * changes through the protected Fire methods. Setup and reset handlers are one-shot.
 */
using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Serialization;
using Drasario.Common;

namespace Drasario.Core.Inputs
{
    /// <summary>
    /// IInputManager will be based on Unity InputSystem and will be responsible
    /// of processing all inputs.
    /// </summary>
    public abstract class IInputManager : IGenericManager<IInputManager>
    {
        /// <summary>
        /// Handler signature for DeviceSystemSelectionShown; the flag is whatever a subclass passes
        /// to FireDeviceSystemSelectionShown.
        /// </summary>
        public delegate void DeviceSystemSelectionShownDelegate(bool correctDevicesRestored);

        public static readonly VersionInfo Version = VersionInfo.DrasarioInputVersion();

        /// <summary>
        /// Enabled by SetupInternal through ActivateInputAction; DeactivateInputAction only warns
        /// for these and never disables them.
        /// </summary>
        [SerializeField, FormerlySerializedAs("_inputActionAssets"),
         Tooltip("The list of input action assets that are default for the project. So should be always active.")]
        private List<InputActionAsset> _defaultInputActions = new List<InputActionAsset>();

        /// <summary>
        /// Membership here sends an asset down the stack-based path in ActivateInputAction and
        /// DeactivateInputAction.
        /// </summary>
        [SerializeField, Tooltip("The list of input action assets that are mutually exclusive.")]
        private List<InputActionAsset> _exclusiveInputActions = new List<InputActionAsset>();

        /// <summary>
        /// Matched by their InputActionsAsset. Each entry's activations are counted in
        /// _additiveInputActionByRefCounts so several callers can share one asset.
        /// </summary>
        [SerializeField, Tooltip("The list of input action assets that should be able to cohabit.")]
        private List<PrioritizedInputActionAsset> _additiveInputActions = new List<PrioritizedInputActionAsset>();

        /// <summary>
        /// Searched by asset name in TryGetRebindableInputActionAsset. An asset listed only here is
        /// not handled by ActivateInputAction, so GameCameBackFromBackground enables it directly.
        /// </summary>
        [SerializeField, Tooltip("The list of input action assets that are rebind-able.")]
        private List<InputActionAsset> _rebindableInputActions = new List<InputActionAsset>();

        /// <summary>
        /// During Setup each entry's CreateModule result is added to _modules in list order, which
        /// is the order TryGetFirstModuleOfType searches.
        /// </summary>
        [SerializeField]
        private List<IInputManagerModuleSettings> _moduleSettings = new List<IInputManagerModuleSettings>();

        /// <summary>
        /// When true, GameWentInBackground and GameCameBackFromBackground return at once and no
        /// asset is touched.
        /// </summary>
        [SerializeField,
         Tooltip("If set to false, when the game will either pause or lose focus, the currently enabled input actions will be disabled")]
        private bool _allowInputsInBackground = true;

        /// <summary>
        /// Set true by SetupInternal and cleared by Reset; UpdateInputs throws while it is false.
        /// </summary>
        private bool _isSetup;
        /// <summary>
        /// Reset to 0 by SetupInternal and incremented before each UpdateInternal call, so the
        /// first update after Setup sees 1.
        /// </summary>
        private ulong _currentTick;

        /// <summary>
        /// The top entry is the only enabled exclusive asset; lower entries are re-enabled one by
        /// one as the entries above them are deactivated. The same asset can appear more than once
        /// if it is activated repeatedly.
        /// </summary>
        private Stack<InputActionAsset> _exclusiveInputActionHistory = new Stack<InputActionAsset>();
        /// <summary>
        /// Outstanding activations per additive entry. The asset is enabled when the count goes
        /// from 0 to 1 and disabled when it goes from 1 to 0; keys are never removed, so a count
        /// can sit at 0.
        /// </summary>
        private Dictionary<PrioritizedInputActionAsset, int> _additiveInputActionByRefCounts = new Dictionary<PrioritizedInputActionAsset, int>();
        private List<IInputManagerModule> _modules;
        /// <summary>
        /// Filled by GameWentInBackground and drained last-in-first-out by
        /// GameCameBackFromBackground, so assets are re-activated in the reverse of the order they
        /// were pushed.
        /// </summary>
        private Stack<InputActionAsset> _backgroundDisabledInputActions = new Stack<InputActionAsset>();

        /// <summary>
        /// The setup and reset handler lists are cleared right after they are invoked, so each
        /// subscription fires at most once.
        /// </summary>
        private Action _setupEvent;
        private Action _resetEvent;
        private Action<InputDevice, InputDevice> _mainDeviceChangedEvent;
        private DeviceSystemSelectionShownDelegate _deviceSystemSelectionShownEvent;
        private Action<bool> _touchIsActiveEvent;
        private Action<bool> _deviceAvailabilityChangedEvent;

        /// <summary>
        /// Raised only through SendBindingChangedEvent.
        /// </summary>
        private Action<InputAction> _bindingChangedEvent;


        #region Properties

        /// <summary>
        /// Does the InputManager have a valid main device currently?
        /// </summary>
        public abstract bool HasMainDevice { get; }

        // ReSharper disable once UnusedAutoPropertyAccessor.Local
        public abstract InputDevice MainDevice { get; protected set; }

        public abstract bool IsTouchActive { get; }


        /// <summary>
        /// Built by SetupInternal from the Windows version and the device model, then upper-cased;
        /// it is null until the first Setup.
        /// </summary>
        internal static string Platform { get; private set; }

        public bool IsSetup => _isSetup;

        public ulong CurrentTick => _currentTick;

        public IReadOnlyList<InputActionAsset> DefaultInputActions => _defaultInputActions;

        public IReadOnlyList<InputActionAsset> ExclusiveInputActions => _exclusiveInputActions;

        public IReadOnlyList<PrioritizedInputActionAsset> AdditiveInputActions => _additiveInputActions;

        /// <summary>
        /// Returns the mutable list itself, unlike the other groups, so callers can add or remove
        /// rebindable assets.
        /// </summary>
        public List<InputActionAsset> RebindableInputActions => _rebindableInputActions;


        /// <summary>
        /// Each add accessor removes the handler before adding it, so a handler subscribed twice is
        /// invoked once and a single remove detaches it; every event below follows the same
        /// pattern.
        /// </summary>
        public event Action SetupEvent
        {
            add
            {
                _setupEvent -= value;
                _setupEvent += value;
            }
            remove => _setupEvent -= value;
        }

        public event Action ResetEvent
        {
            add
            {
                _resetEvent -= value;
                _resetEvent += value;
            }
            remove => _resetEvent -= value;
        }

        /// <summary>
        /// Triggered when the main device changes.
        /// First param is the old main device.
        /// Second param is the new main device.
        /// Will not trigger if device is disconnected.
        /// </summary>
        public event Action<InputDevice, InputDevice> MainDeviceChangedEvent
        {
            add
            {
                _mainDeviceChangedEvent -= value;
                _mainDeviceChangedEvent += value;
            }
            remove => _mainDeviceChangedEvent -= value;
        }

        /// <summary>
        /// Triggered when the device system selection is shown.
        /// </summary>
        public event DeviceSystemSelectionShownDelegate DeviceSystemSelectionShown
        {
            add
            {
                _deviceSystemSelectionShownEvent -= value;
                _deviceSystemSelectionShownEvent += value;
            }
            remove => _deviceSystemSelectionShownEvent -= value;
        }

        /// <summary>
        /// Triggered when touch becomes active / inactive.
        /// </summary>
        public event Action<bool> TouchIsActiveEvent
        {
            add
            {
                _touchIsActiveEvent -= value;
                _touchIsActiveEvent += value;
            }
            remove => _touchIsActiveEvent -= value;
        }

        /// <summary>
        /// Triggered when a device become available of unavailable.
        /// </summary>
        public event Action<bool> DeviceAvailabilityChangedEvent
        {
            add
            {
                _deviceAvailabilityChangedEvent -= value;
                _deviceAvailabilityChangedEvent += value;
            }
            remove => _deviceAvailabilityChangedEvent -= value;
        }

        public event Action<InputAction> BindingChanged
        {
            add
            {
                _bindingChangedEvent -= value;
                _bindingChangedEvent += value;
            }
            remove => _bindingChangedEvent -= value;
        }
        #endregion

        #region Abstract Methods

        public abstract void AttachDevice(InputDevice inputDevice);

        public abstract void DetachDevice(InputDevice inputDevice);

        #endregion

        #region Void Methods

        /// <summary>
        /// Initializes the InputManager and returns true if its initialization was successful, false otherwise.
        /// </summary>
        public bool Setup()
        {
            // A second Setup without a Reset in between is refused, returns false and does not
            // rebuild the modules.
            if (_isSetup)
            {
                return false;
            }

            // SetupInternal enables the defaults and sets _isSetup; modules are created after it
            // whatever it returns.
            var success = SetupInternal();

            CreateModules();

            if (success)
            {
                if (_setupEvent != null)
                {
                    // Handlers present now run immediately; handlers added later are run by the
                    // next UpdateInputs.
                    FireSetupEvent();
                }
            }
            else
            {
                _isSetup = false;
            }

            return success;
        }

        /// <summary>
        /// Updates the input manager once per tick.
        /// </summary>
        public void UpdateInputs()
        {
            using (new ProfilerMarker("IInputManager.UpdateInputs").Auto())
            {
                AssertIsSetup();

                // Delivers setup handlers that subscribed after Setup; because FireSetupEvent
                // clears the list, each runs once.
                if (_setupEvent != null)
                {
                    FireSetupEvent();
                }

                // The tick advances before UpdateInternal, so subclasses read the number of the
                // tick being processed.
                _currentTick++;

                UpdateInternal();
            }
        }

        public void SendBindingChangedEvent(InputAction action)
        {
            _bindingChangedEvent?.Invoke(action);
        }

        /// <summary>
        /// Reset the inputs manager's state to "not setup".
        /// </summary>
        public void Reset()
        {
            // Reset handlers run once and are dropped before ResetInternal clears the other
            // handler fields.
            if (_resetEvent != null)
            {
                _resetEvent();
                _resetEvent = null;
            }

            ResetInternal();
            // Setup can run again after this. The base Reset and ResetInternal do not disable
            // assets or clear the exclusive stack or the activation counts.
            _isSetup = false;
        }
        #endregion


        #region Generic Methods (Accessor)

        /// <summary>
        /// Find the first module we have that is of the given type.
        /// </summary>
        public bool TryGetFirstModuleOfType<T_ModuleType>(out T_ModuleType foundModule)
            where T_ModuleType : IInputManagerModule
        {
            // Modules exist only after Setup has run CreateModules. The first entry castable to
            // T_ModuleType wins, so a derived module also satisfies a request for its base type.
            var count = _modules.Count;
            for (var i = 0; i < count; i++)
            {
                foundModule = _modules[i] as T_ModuleType;
                if (foundModule != null)
                {
                    return true;
                }
            }

            foundModule = default(T_ModuleType);
            return false;
        }

        #endregion


        #region Methods (Accessor)

        /// <summary>
        /// Try to find an InputAction based on an InputActionReference.
        /// </summary>
        public bool TryGetAction(InputActionReference actionReference, out InputAction action)
        {
            action = null;
            if (actionReference == null)
            {
                return false;
            }

            // Groups are searched default, exclusive, then additive. The first asset holding an
            // action with the reference's id wins, whether or not that asset is enabled.
            foreach (var inputActionAsset in _defaultInputActions)
            {
                var inputAction = inputActionAsset.FindAction(actionReference.ToInputAction().id);
                if (inputAction != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            foreach (var inputActionAsset in _exclusiveInputActions)
            {
                var inputAction = inputActionAsset.FindAction(actionReference.ToInputAction().id);
                if (inputAction != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            foreach (var inputActionAsset in _additiveInputActions)
            {
                var inputAction = inputActionAsset.InputActionsAsset.FindAction(actionReference.ToInputAction().id);
                if (inputAction != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Try to find an InputAction based on an InputActionReference for the specified inputDevice (useful to find the exception of a behaviour for an action).
        /// </summary>
        public bool TryGetAction(InputActionReference actionReference,
            InputDevice forcedInputDevice, out InputAction action)
        {
            action = null;
            if (actionReference == null)
            {
                return false;
            }

            // Try to find in the default InputActions.
            foreach (var inputActionAsset in _defaultInputActions)
            {
                var inputAction = inputActionAsset.FindAction(actionReference.ToInputAction().id);
                // An action counts only when GetControlForInputDevice yields a control for the
                // forced device; otherwise the search moves on. For example, a gamepad-only action
                // in a default asset is skipped for a keyboard, and a copy in an exclusive asset
                // that has a keyboard control is returned instead.
                if (inputAction != null && inputAction.GetControlForInputDevice(forcedInputDevice) != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            // Try to find in the exclusive InputAction.
            foreach (var inputActionAsset in _exclusiveInputActions)
            {
                var inputAction = inputActionAsset.FindAction(actionReference.ToInputAction().id);
                if (inputAction != null && inputAction.GetControlForInputDevice(forcedInputDevice) != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            // Try to find in the additive InputActions.
            foreach (var inputActionAsset in _additiveInputActions)
            {
                var inputAction = inputActionAsset.InputActionsAsset.FindAction(actionReference.ToInputAction().id);
                if (inputAction != null && inputAction.GetControlForInputDevice(forcedInputDevice) != null)
                {
                    action = inputAction;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activate the given InputActionAsset.
        /// </summary>
        public void ActivateInputAction(InputActionAsset inputActionAsset)
        {
            // The branches are exclusive: an asset in the default list is never treated as
            // exclusive or additive, even if it is also listed there.
            if (_defaultInputActions.Contains(inputActionAsset))
            {
                // Default Are always enabled.
                inputActionAsset.Enable();
            }
            else if (_exclusiveInputActions.Contains(inputActionAsset))
            {
                // There's already an exclusive InputActionAsset that was enabled, so disable it.
                if (_exclusiveInputActionHistory.Count > 0)
                {
                    // Example: with history [A], activating B disables A, pushes B and enables it.
                    // Activating B again leaves it enabled but pushes a second B, so two
                    // deactivations are needed before A returns.
                    var oldInputActionAsset = _exclusiveInputActionHistory.Peek();
                    if (oldInputActionAsset != inputActionAsset)
                    {
                        oldInputActionAsset?.Disable();
                    }
                }

                _exclusiveInputActionHistory.Push(inputActionAsset);
                inputActionAsset.Enable();
            }
            else
            {
                // Only the first entry whose asset matches is counted; an asset in none of the
                // three lists is ignored.
                foreach (var prioritizedInputActionAsset in _additiveInputActions)
                {
                    if (prioritizedInputActionAsset.InputActionsAsset != inputActionAsset)
                    {
                        continue;
                    }

                    if (!_additiveInputActionByRefCounts.ContainsKey(prioritizedInputActionAsset))
                    {
                        _additiveInputActionByRefCounts.Add(prioritizedInputActionAsset, 0);
                    }

                    // Example: two callers activate the same additive asset, the count goes to 1
                    // and then 2, and only the first call enables it.
                    _additiveInputActionByRefCounts[prioritizedInputActionAsset]++;

                    if (_additiveInputActionByRefCounts[prioritizedInputActionAsset] == 1)
                    {
                        // Can enable it since isn't already be enabled by another object.
                        inputActionAsset.Enable();
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Deactivate the given InputActionAsset.
        /// </summary>
        public void DeactivateInputAction(InputActionAsset inputActionAsset)
        {
            if (_defaultInputActions.Contains(inputActionAsset))
            {
                IDrasarioLogger.LogWarning<CoreTags.Inputs>($"{inputActionAsset} is default, you should not disable it.");
            }
            else if (_exclusiveInputActions.Contains(inputActionAsset))
            {
                if (_exclusiveInputActionHistory.Count == 0)
                {
                    IDrasarioLogger.LogError<CoreTags.Inputs>(
                        "Exclusive Input Action History is empty, you shouldn't have to deactivate a InputActionAsset right now.");
                }
                else
                {
                    var oldInputActionAsset = _exclusiveInputActionHistory.Peek();
                    // Only a matching top entry is popped; deactivating a lower entry warns and
                    // leaves the stack unchanged, yet that asset is still disabled below.
                    if (oldInputActionAsset == inputActionAsset)
                    {
                        _exclusiveInputActionHistory.Pop();
                    }
                    else
                    {
                        IDrasarioLogger.LogWarning<CoreTags.Inputs>($"{inputActionAsset} is not the last pushed {nameof(InputActionAsset)} {oldInputActionAsset}.");
                    }

                    inputActionAsset.Disable();

                    // Whatever is now on top is enabled again. With history [A, B], deactivating B
                    // pops it, disables B and re-enables A.
                    if (_exclusiveInputActionHistory.Count >= 1)
                    {
                        // Re enable the last pushed inputs.
                        oldInputActionAsset = _exclusiveInputActionHistory.Peek();
                        oldInputActionAsset.Enable();
                    }
                }
            }
            else
            {
                foreach (var prioritizedInputActionAsset in _additiveInputActions)
                {
                    if (prioritizedInputActionAsset.InputActionsAsset != inputActionAsset)
                    {
                        continue;
                    }

                    if (!_additiveInputActionByRefCounts.ContainsKey(prioritizedInputActionAsset))
                    {
                        IDrasarioLogger.LogError<CoreTags.Inputs>(
                            "Deactivate an InputActionAsset before ever Activate it, shouldn't happened.");
                        return;
                    }

                    // The asset is disabled only at count 1, before the decrement to 0. A count of
                    // 2 drops to 1 and stays enabled; a count already at 0 only logs a warning.
                    if (_additiveInputActionByRefCounts[prioritizedInputActionAsset] == 1)
                    {
                        inputActionAsset.Disable();
                    }

                    if (_additiveInputActionByRefCounts[prioritizedInputActionAsset] > 0)
                    {
                        _additiveInputActionByRefCounts[prioritizedInputActionAsset]--;
                    }
                    else
                    {
                        IDrasarioLogger.LogWarning<CoreTags.Inputs>(
                            $"There's no ref count of {prioritizedInputActionAsset} you should not need to deactivate it.");
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Compares the Unity object name exactly, case-sensitively, and returns the first match.
        /// </summary>
        public bool TryGetRebindableInputActionAsset(string inputActionAssetName,
            out InputActionAsset inputActionAsset)
        {
            foreach (var rebindInputsAction in _rebindableInputActions)
            {
                if (rebindInputsAction.name == inputActionAssetName)
                {
                    inputActionAsset = rebindInputsAction;
                    return true;
                }
            }

            inputActionAsset = null;
            return false;
        }

        #endregion


        #region Methods (IEngineModule)

        /// <summary>
        /// Drops the handlers, clears the exclusive stack and activation counts, and disposes every
        /// module before the base teardown.
        /// </summary>
        protected override void OnDestroy()
        {
            _setupEvent = null;
            _resetEvent = null;
            _mainDeviceChangedEvent = null;
            _deviceSystemSelectionShownEvent = null;
            _touchIsActiveEvent = null;
            _deviceAvailabilityChangedEvent = null;

            _exclusiveInputActionHistory?.Clear();
            _exclusiveInputActionHistory = null;

            _additiveInputActionByRefCounts?.Clear();
            _additiveInputActionByRefCounts = null;

            if (_modules != null)
            {
                for (int i = 0, iMax = _modules.Count; i < iMax; i++)
                {
                    _modules[i].Dispose();
                }

                _modules.Clear();
                _modules = null;
            }

            base.OnDestroy();
        }
        #endregion


        #region Virtual Methods (IInputsManager)

        /// <summary>
        /// Initializes the InputManager and returns true if its initialization was successful, false otherwise.
        /// </summary>
        protected virtual bool SetupInternal()
        {
            // Only consumer here is the internal Platform property.
            Platform = Utility.GetWindowsVersion() + " " + SystemInfo.deviceModel;
            Platform = Platform.ToUpper();

            // Defaults go through ActivateInputAction, which just enables them; _isSetup is set
            // only after this loop.
            foreach (var inputActionAsset in _defaultInputActions)
            {
                ActivateInputAction(inputActionAsset);
            }

            _currentTick = 0;
            _isSetup = true;

            return true;
        }

        /// <summary>
        /// Deinitialize.
        /// </summary>
        protected virtual void ResetInternal()
        {
            // Only these four handler fields are cleared here; touch, availability and binding
            // handlers stay subscribed across Reset.
            _setupEvent = null;
            _resetEvent = null;
            _mainDeviceChangedEvent = null;
            _deviceSystemSelectionShownEvent = null;
        }
        #endregion


        #region Methods

        /// <summary>
        /// Called first in UpdateInputs; subclasses can call it before relying on setup state.
        /// </summary>
        protected void AssertIsSetup()
        {
            if (!_isSetup)
            {
                throw new Exception(
                    "IInputManager is not initialized. Call IInputManager.Instance.Setup() first.");
            }
        }

        /// <summary>
        /// Unity message handler. Losing focus counts as going to the background and regaining
        /// focus as coming back; OnApplicationPause maps pause the same way, so either message can
        /// trigger the transitions.
        /// </summary>
        protected virtual void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                GameCameBackFromBackground();
            }
            else
            {
                GameWentInBackground();
            }
        }

        protected virtual void OnApplicationPause(bool pause)
        {
            if (pause)
            {
                GameWentInBackground();
            }
            else
            {
                GameCameBackFromBackground();
            }
        }

        /// <summary>
        /// Quitting runs Reset so the reset handlers fire once.
        /// </summary>
        protected virtual void OnApplicationQuit()
        {
            Reset();
        }

        /// <summary>
        /// Subclasses call this with the previous and new main device when the main device changes.
        /// </summary>
        protected void FireMainDeviceChanged(InputDevice oldMainDevice, InputDevice mainDevice)
        {
            if (_mainDeviceChangedEvent != null)
            {
                _mainDeviceChangedEvent(oldMainDevice, mainDevice);
            }
        }

        /// <summary>
        /// Is the given control an axis input?
        /// </summary>
        public static bool IsAxisInput(InputControl control)
        {
            if (control == null) return false;

            // Any control under a StickControl, such as its x or y axis or its up, down, left and
            // right buttons, counts as an axis.
            for (var c = control; c != null; c = c.parent)
            {
                if (c is StickControl)
                {
                    return true;
                }
            }

            // In the Input System ButtonControl derives from AxisControl, so this check must come
            // first or every other button would be reported as an axis.
            if (control is ButtonControl)
            {
                // NOTE: ButtonControl is checked before AxisControl to make sure that ButtonControl isn't
                //       derived from AxisControl
                return false;
            }

            if (control is AxisControl)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Subclass-side raise helpers for the device, touch and availability events follow.
        /// </summary>
        protected void FireDeviceSystemSelectionShown(bool correctDevicesRestored)
        {
            _deviceSystemSelectionShownEvent?.Invoke(correctDevicesRestored);
        }

        protected void FireTouchActiveChanged(bool touchActive)
        {
            if (_touchIsActiveEvent != null)
            {
                _touchIsActiveEvent(touchActive);
            }
        }

        protected void FireDeviceAvailabilityChanged(bool hasMainDevice)
        {
            if (_deviceAvailabilityChangedEvent != null)
            {
                _deviceAvailabilityChangedEvent(hasMainDevice);
            }
        }

        #endregion


        #region Methods (Internal)

        /// <summary>
        /// Replaces _modules with a new list holding one module per settings entry, in order.
        /// </summary>
        private void CreateModules()
        {
            _modules = new List<IInputManagerModule>();

            foreach (var moduleSetting in _moduleSettings)
            {
                _modules.Add(moduleSetting.CreateModule());
            }
        }

        /// <summary>
        /// Invokes and then clears, which makes setup handlers one-shot.
        /// </summary>
        private void FireSetupEvent()
        {
            _setupEvent();
            _setupEvent = null;
        }

        private void GameWentInBackground()
        {
            if (_allowInputsInBackground)
            {
                return;
            }

            // Each DeactivateInputAction pops the top, disables it and re-enables the next entry,
            // so the loop runs until the history is empty or its top is disabled. The bottom of
            // the history ends on top of the background stack and is re-activated first, which
            // rebuilds the history in its original order.
            while (_exclusiveInputActionHistory.Count > 0 && _exclusiveInputActionHistory.Peek().enabled)
            {
                var topInputActionAsset = _exclusiveInputActionHistory.Peek();
                DeactivateInputAction(topInputActionAsset);
                _backgroundDisabledInputActions.Push(topInputActionAsset);
            }
            // Catches exclusive, additive and rebindable assets that are still enabled outside the
            // history.
            DeactivateInputActionsAndAddToBackgroundDisabled(_exclusiveInputActions);
            DeactivateInputActionsAndAddToBackgroundDisabled(_additiveInputActions);
            DeactivateInputActionsAndAddToBackgroundDisabled(_rebindableInputActions);

            IDrasarioLogger.Log<CoreTags.Inputs>(
                $"Game went in background: {_backgroundDisabledInputActions.Count} {nameof(InputActionAsset)}(s) were disabled");
        }

        private void GameCameBackFromBackground()
        {
            if (_allowInputsInBackground)
            {
                return;
            }

            IDrasarioLogger.Log<CoreTags.Inputs>(
                $"Game came back from background: {_backgroundDisabledInputActions.Count} {nameof(InputActionAsset)}(s) will be enabled");
            // Each asset goes back through ActivateInputAction, which re-pushes exclusives and
            // re-increments additive counts. Assets that method does not handle, such as ones
            // listed only as rebindable, are enabled directly.
            while (_backgroundDisabledInputActions.Count > 0)
            {
                var inputActionAsset = _backgroundDisabledInputActions.Pop();
                ActivateInputAction(inputActionAsset);
                if (!inputActionAsset.enabled)
                {
                    inputActionAsset.Enable();
                }
            }
        }

        /// <summary>
        /// Handles the exclusive and rebindable lists. A default asset met here stays enabled
        /// because DeactivateInputAction refuses it and the direct Disable skips it, but it is
        /// still pushed and re-activated on return.
        /// </summary>
        private void DeactivateInputActionsAndAddToBackgroundDisabled(List<InputActionAsset> inputActions)
        {
            for (int i = 0, iMax = inputActions.Count; i < iMax; i++)
            {
                if (inputActions[i].enabled)
                {
                    DeactivateInputAction(inputActions[i]);
                    // Handles assets DeactivateInputAction leaves enabled, such as an exclusive
                    // asset when the history is already empty.
                    if (inputActions[i].enabled && !_defaultInputActions.Contains(inputActions[i]))
                    {
                        inputActions[i].Disable();
                    }
                    _backgroundDisabledInputActions.Push(inputActions[i]);
                }
            }
        }

        private void DeactivateInputActionsAndAddToBackgroundDisabled(List<PrioritizedInputActionAsset> inputActions)
        {
            for (int i = 0, iMax = inputActions.Count; i < iMax; i++)
            {
                if (inputActions[i].InputActionsAsset.enabled)
                {
                    // Deactivates once per outstanding activation, pushing the asset each time, so
                    // the count reaches zero and the asset is disabled; on return each pop
                    // re-activates once and restores the count. Example: a count of 3 gives three
                    // deactivations and three pushes, and with no recorded count the loop still
                    // runs once.
                    _additiveInputActionByRefCounts.TryGetValue(inputActions[i], out var refCount);
                    do
                    {
                        DeactivateInputAction(inputActions[i].InputActionsAsset);
                        _backgroundDisabledInputActions.Push(inputActions[i].InputActionsAsset);
                    } while (--refCount > 0);
                }
            }
        }

        /// <summary>
        /// Per-tick work for subclasses, called by UpdateInputs after the tick has advanced.
        /// </summary>
        protected abstract void UpdateInternal();
        #endregion
    }
}
