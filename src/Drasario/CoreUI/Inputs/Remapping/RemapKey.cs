/*
 * Runs an interactive rebind of a single binding of an input action for one player. RemapAction
 * checks that the player exists and owns a device of a configured layout, then resolves the action
 * and binding index. It disables the action and starts a rebinding operation limited to those
 * layouts, with its own cancel controls. When a control is picked, OnApplyBinding either writes
 * the override directly or goes through the optional validator's forbidden-path and conflict
 * popups. Completion starts any secondary keys, re-enables the action and raises the ended events.
 * The component tracks one operation at a time in _rebindOperation, and cancellation and OnDestroy
 * both dispose it.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Drasario.CoreUI.Inputs.Remapping
{
    /// <summary>
    /// Remapping component to be attached on UI Button to remap an action.
    /// </summary>
    public class RemapKey : MonoBehaviour
    {
        /// <summary>
        /// The names are used twice: as "&lt;Name&gt;" control paths that filter candidates during
        /// rebinding, and as base layouts that the player's devices are checked against.
        /// </summary>
        [Tooltip("The InputDevice layout this remapping id for.")]
        [SerializeField] private List<InputDeviceLayout> _inputDeviceLayouts;

        [Tooltip("Action to remap.")]
        [SerializeField] private InputActionReference _actionReference;

        [Tooltip("Index of the player that should own this remapping (default to 0 in solo).")]
        [SerializeField] private int _owningPlayerIndex;

        /// <summary>
        /// Each path goes to WithCancelingThrough, so pressing that control cancels the rebind
        /// instead of binding it.
        /// </summary>
        [Tooltip("Escape control paths.")]
        [SerializeField] private List<string> _escapeControlPaths;

        [Tooltip("Optionnal conflict handler. If none is provided, rebinding can and will set several keys to the same input if provided by the user.")]
        [SerializeField] private RemapKeyValidator _remapKeyValidator;

        [SerializeField] private UnityEvent _onRemappingStartedEvent;
        [SerializeField] private UnityEvent _onRemappingEndedEvent;
        [SerializeField] private UnityEvent _onRemappingCanceledEvent;

        /// <summary>
        /// The InputAction with respect to the binding component settings.
        /// The id of the action or its name is used depending if the binding reference is valid.
        /// </summary>
        protected InputAction Action
        {
            get
            {
                // With one player and index 0, Count 1 > 0, so the action is fetched from that
                // player's own action instance by the referenced action's id string. With no such
                // player, the referenced action is returned.
                if (PlayerInput.all.Count > _owningPlayerIndex)
                {
                    return PlayerInput.all[_owningPlayerIndex]
                        .actions[
                            _actionReference
                                .action
                                .id
                                .ToString()]; // Not sure if cashing is possible here as PlayerInput isn't a singleton per se, but use this to avoid name collision when switching to the player input version instead of the asset.
                }

                return _actionReference.action;
            }
        }

        [Tooltip("The binding Id to display. Defaults to null for non-composite bindings.")]
        [SerializeField]
        private List<string> _bindingIds = new List<string>();

        /// <summary>
        /// Null while no rebind is in progress. It is set by RemapAction and cleared by
        /// CleanUpRebindOperation.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation _rebindOperation;

        private Action _internalOnRemappingStartedEvent;
        private Action _internalOnRemappingEndedEvent;
        private Action _internalOnRemappingCanceledEvent;

        /// <summary>
        /// Each of these keys is started with isSecondaryRemap true once this rebind completes, so
        /// it bypasses the validator.
        /// </summary>
        [SerializeField] private List<RemapKey> _secondaryRemapKeys;

        /// <summary>
        /// <para>Internal event used to communicate with <see cref="RemapKeysDisplayHandler"/>.</para>
        /// <c>DO NOT</c> use for other purpose than internal use. <c>NO INSTANCIATION ALLOWED.</c>
        /// </summary>
        public event Action InternalOnRemappingStarted
        {
            add
            {
                // Removing before adding keeps any handler subscribed at most once, however often
                // it is added.
                _internalOnRemappingStartedEvent -= value;
                _internalOnRemappingStartedEvent += value;
            }
            remove => _internalOnRemappingStartedEvent -= value;
        }

        /// <summary>
        /// <para>Internal event used to communicate with <see cref="RemapKeysDisplayHandler"/>.</para>
        /// <c>DO NOT</c> use for other purpose than internal use. <c>NO INSTANCIATION ALLOWED.</c>
        /// </summary>
        public event Action InternalRemappingEnded
        {
            add
            {
                _internalOnRemappingEndedEvent -= value;
                _internalOnRemappingEndedEvent += value;
            }
            remove => _internalOnRemappingEndedEvent -= value;
        }

        /// <summary>
        /// <para>Internal event used to communicate with <see cref="RemapKeysDisplayHandler"/>.</para>
        /// <c>DO NOT</c> use for other purpose than internal use. <c>NO INSTANCIATION ALLOWED.</c>
        /// </summary>
        public event Action InternalRemappingCanceled
        {
            add
            {
                _internalOnRemappingCanceledEvent -= value;
                _internalOnRemappingCanceledEvent += value;
            }
            remove => _internalOnRemappingCanceledEvent -= value;
        }

        /// <summary>
        /// <para>Callable by a ui component to remap the action.</para>
        /// </summary>
        public InputAction RemapAction(bool isSecondaryRemap)
        {
            // Any failed check below returns null without starting an operation or raising events.
            PlayerInput playerInput = DrasarioPlayerInputManager.Instance.GetPlayerInputFromPlayerIndex(_owningPlayerIndex);
            if (playerInput == null)
            {
                IDrasarioLogger.LogWarning<CoreUITags.Inputs.Remapping>($"Trying to remap keys for a non-existing playerInput.");
                return null;
            }

            if (!PlayerHasMatchingDevice(playerInput))
                return null;

            if (!ResolveActionAndBinding(out var action, out var bindingIndex))
                return null;

            // Only one operation is tracked, so a pending one is cancelled before a new one
            // replaces it.
            _rebindOperation?.Cancel();

            // PerformInteractiveRebinding needs the action disabled. It is enabled again in
            // OnRebindComplete or OnRebindCanceled.
            action.Disable();

            _rebindOperation = action.PerformInteractiveRebinding(bindingIndex);

            foreach (var device in _inputDeviceLayouts)
            {
                // Each layout adds an allowed path, so a control matching any one of them is
                // accepted.
                _rebindOperation.WithControlsHavingToMatchPath(
                    $"<{device.Name}>"); // <Gamepad> or "<XBox360Controller>"
            }

            foreach (var path in _escapeControlPaths)
            {
                _rebindOperation.WithCancelingThrough(path);
            }

            // After a candidate matches, the operation waits 0.1 s for a better one. The custom
            // OnApplyBinding callback replaces the default apply, so the override is written only
            // through ApplyRebinding.
            _rebindOperation.OnMatchWaitForAnother(0.1f)
                .OnApplyBinding((rebindOperation, path) => OnApplyBinding(rebindOperation, path, isSecondaryRemap))
                .OnComplete(OnRebindComplete)
                .OnCancel(OnRebindCanceled)
                .Start();

            _onRemappingStartedEvent?.Invoke();
            _internalOnRemappingStartedEvent?.Invoke();

            return Action;
        }

        public string GetCurrentMapping()
        {
            // effectivePath includes any applied override. Null is returned when the action or
            // binding cannot be resolved.
            if (!ResolveActionAndBinding(out var action, out var bindingIndex))
                return null;

            InputBinding binding = action.bindings[bindingIndex];

            return binding.effectivePath;
        }

        private void OnDestroy()
        {
            // Cancelling before disposing ends any pending rebind, and clearing the internal
            // handlers drops the listeners' references.
            _rebindOperation?.Cancel();
            CleanUpRebindOperation();
            _internalOnRemappingStartedEvent = null;
            _internalOnRemappingEndedEvent = null;
            _internalOnRemappingCanceledEvent = null;
        }

        private void OnRebindComplete(InputActionRebindingExtensions.RebindingOperation rebindOperation)
        {
            if (_secondaryRemapKeys != null)
            {
                foreach (var secondaryRemapKey in _secondaryRemapKeys)
                {
                    // Each secondary key runs its own full RemapAction checks, and one that fails
                    // them is skipped silently.
                    secondaryRemapKey.RemapAction(true);
                }
            }

            CleanUpRebindOperation();
            // Action is resolved again here, which may return the player's instance rather than
            // the asset's.
            Action?.Enable();

            _onRemappingEndedEvent?.Invoke();
            _internalOnRemappingEndedEvent?.Invoke();
        }

        /// <summary>
        /// Being async void, this returns to the rebinding operation at its first await, so the
        /// operation's completion callback does not wait for the popups below.
        /// </summary>
        private async void OnApplyBinding(InputActionRebindingExtensions.RebindingOperation rebindOperation,
            string path, bool isSecondaryRemap)
        {
            // If the key remap does not use a validator or if it is a secondary remap, then directly apply.
            if (_remapKeyValidator == null || isSecondaryRemap)
            {
                ApplyRebinding(path);
                return;
            }

            // Else validate
            if (_remapKeyValidator.PathIsForbidden(rebindOperation))
            {
                // A forbidden control is never applied. Once the info popup is dismissed, only the
                // cancel events are raised.
                await _remapKeyValidator.AcceptPathIsForbidden(path);
                _onRemappingCanceledEvent.Invoke();
                _internalOnRemappingCanceledEvent?.Invoke();
                return;
            }

            // Without a conflicting binding in the same action map, the new path is applied
            // straight away.
            if (!_remapKeyValidator.TryGetConflictingAction(rebindOperation, out InputAction conflictingAction,
                    out InputBinding conflictingBinding, out int bindingIndex))

            {
                ApplyRebinding(path);
                return;
            }

            if (await _remapKeyValidator.AcceptOverride(conflictingAction, conflictingBinding, bindingIndex))
            {
                // Accepting clears the conflicting binding with an empty override path before
                // writing the new one, so the control ends up bound only here.
                conflictingAction.ApplyBindingOverride(bindingIndex, string.Empty);
                ApplyRebinding(path);
            }
            else
            {
                _onRemappingCanceledEvent.Invoke();
                _internalOnRemappingCanceledEvent?.Invoke();
            }
        }


        private void OnRebindCanceled(InputActionRebindingExtensions.RebindingOperation rebindOperation)
        {
            CleanUpRebindOperation();
            Action?.Enable();

            //Code in place handling cancellation.
            _onRemappingCanceledEvent.Invoke();
            _internalOnRemappingCanceledEvent?.Invoke();
        }

        private void CleanUpRebindOperation()
        {
            _rebindOperation?.Dispose();
            _rebindOperation = null;
        }

        private void ApplyRebinding(string path)
        {
            // The action and binding are resolved again. If that fails, nothing is overridden and
            // no change event is sent.
            IDrasarioLogger.Log<CoreUITags.Inputs.Remapping>($"remapping valid for {path}");

            if (ResolveActionAndBinding(out var action, out var bindingIndex))
            {
                action.ApplyBindingOverride(bindingIndex, path);
                // Listeners on the input manager are told about the changed action after the
                // override is in place.
                BaseSceneSingleton<IInputManager, SingletonNotAutoCreatable>.Instance.SendBindingChangedEvent(action);
            }
        }

        private bool ResolveActionAndBinding(out InputAction action, out int bindingIndex)
        {
            // -1 marks failure, so callers must check the return value before indexing bindings.
            bindingIndex = -1;

            action = Action;
            if (action == null)
                return false;

            // Look up binding index.
            bindingIndex = GatherBindingId(action, _bindingIds);
            if (bindingIndex == -1)
                return false;

            return true;
        }

        /// <summary>
        /// <para>Determine the correct index with the provided _bindingIds </para>
        /// <para>Overrides this if you have a default bindingIds</para>
        /// </summary>
        protected virtual int GatherBindingId(InputAction action, List<string> bindingIds)
        {
            // Only exactly one binding id is supported. An empty list or several ids give -1, so
            // every resolution fails. For example, a single GUID string is parsed and looked up by
            // binding id.
            if (_bindingIds.Count != 1)
                return -1;

            Guid bindingId = new Guid(_bindingIds[0]);
            int bindingIndex = action.bindings.IndexOf(x => x.id == bindingId);
            if (bindingIndex == -1)
                IDrasarioLogger.LogError<CoreUITags.Inputs.Remapping>(
                    $"Cannot find binding with ID '{bindingId}' on '{action}'", this);

            return bindingIndex;
        }

        /// <summary>
        /// Returns true as soon as any device's layout is, or derives from, any configured layout
        /// name. An empty layout list or a player with no devices returns false.
        /// </summary>
        private bool PlayerHasMatchingDevice(PlayerInput playerInput)
        {
            foreach (InputDevice device in playerInput.devices)
            {
                foreach (InputDeviceLayout inputDeviceLayout in _inputDeviceLayouts)
                {
                    if (InputSystem.IsFirstLayoutBasedOnSecond(device.layout, inputDeviceLayout.Name))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
